using System;
using System.Windows.Forms;

namespace Garletor.Tools.TaskRunner
{
	static class Program
	{
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            TaskRunnerForm trf = new TaskRunnerForm();
            
            Variables.Init();
            Arguments a = new Arguments();

            HandleArguments(args, a);

            trf.Arguments = a;
            trf.ShowDialog();
        }

        private static void HandleArguments(string[] args, Arguments arguments)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Only "-file" is recognised, in any case, and it takes the next argument as its
                // path; with none after it, no file is set. Other switches and bare arguments are
                // ignored.
                if (args[i].StartsWith("-"))
                {
                    switch (args[i].Substring(1).ToLowerInvariant())
                    {
                        case "file": i++; if (i < args.Length) arguments.ConfigurationFile = args[i]; break;
                    }
                }
            }
        }
    }
}
