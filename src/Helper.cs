/*
 * Process helpers for the task runner: they locate the folder holding this assembly, check through
 * WMI whether any running process has a given executable file name, and start external programs.
 * RunProcess has two modes. With a command, it starts that program in the assembly folder with the
 * arguments joined and both output streams captured, then waits for exit. With a blank command, it
 * launches the joined arguments themselves as the file name and does not wait.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Management;
namespace Garletor.Tools.TaskRunner
{
    internal static class Helper
    {
        public static string GetAppFolder()
        {
            // Relative paths in configuration and commands are combined against this folder, not
            // the current directory.
            return Path.GetDirectoryName(typeof(Helper).Assembly.Location);
        }
        public static bool IsExeRunning(string fileName)
        {
            using(ManagementObjectSearcher searcher = new ManagementObjectSearcher("select ExecutablePath from Win32_Process"))

            using(ManagementObjectCollection objs = searcher.Get())
            {
                // Entries whose ExecutablePath is null give a null file name below, which never
                // equals a non-null fileName.
                var fileNames = objs.Cast<ManagementObject>().Select(managementObject => (string) managementObject["ExecutablePath"]);
                // Only the file name part is compared, ignoring case, so "Tool.EXE" matches
                // "C:\x\tool.exe".
                return fileNames.Any(x => string.Compare(fileName, Path.GetFileName(x), StringComparison.InvariantCultureIgnoreCase) == 0);
            }

            
        }

        /// <summary>
        /// Returns true when a blank command's launch raised no exception, or when the started
        /// program exited with code 0. For example, command "a.exe" exiting with 2 gives false, and
        /// error ends with "Exit code = 2".
        /// </summary>
        public static bool RunProcess(string command, string[] args, out string error, out string log)
        {
            error = string.Empty;
            log = string.Empty;
            var result = true;
            var prop = new System.Diagnostics.ProcessStartInfo();

            prop.FileName = command;
            prop.Arguments = CreateArgument(args);
            prop.UseShellExecute = false;
            prop.CreateNoWindow = true;
            prop.RedirectStandardError = true;
            prop.RedirectStandardOutput = true;
            prop.WorkingDirectory = GetAppFolder();
            
            System.Diagnostics.Process pro = null;
            
            
            try
            {
                // The arguments joined by spaces become the file name, on a fresh start info with
                // no output redirection.
                if (string.IsNullOrWhiteSpace(command))
                {
                    prop = new System.Diagnostics.ProcessStartInfo();
                    prop.FileName = CreateArgument(args);
                    prop.CreateNoWindow = true;
                    prop.WorkingDirectory = GetAppFolder();
                    log = "start " + prop.FileName;
                    System.Diagnostics.Process.Start(prop);
                }
                else
                {
                    pro = System.Diagnostics.Process.Start(prop);
                    // Both pipes are drained while the child runs, error on another task, so a
                    // child that fills either of them is not left blocked.
                    var errorRead = pro.StandardError.ReadToEndAsync();
                    // Stdout is read fully on this thread before WaitForExit, and the log starts
                    // with the command line that was run.
                    log = command + " " + prop.Arguments + "\r\n" + pro.StandardOutput.ReadToEnd();
                    pro.WaitForExit();
                    error = errorRead.Result;
                }
            }
            catch(Exception ex)
            {
                error = ((string.IsNullOrWhiteSpace(command)) ? "" : command )+ " " + prop.Arguments + Environment.NewLine + ex.Message;
                result = false;
            }
            finally
            {
                // For a real command, a missing process or non-zero exit overwrites error,
                // replacing any stderr or exception text.
                if(!string.IsNullOrWhiteSpace(command))
                {
                    if (pro == null || pro.ExitCode != 0)
                    {
                        error = "Failed to run: " + command + " " + prop.Arguments;
                        if (pro != null)
                        {
                            error += Environment.NewLine + "Exit code = " + pro.ExitCode;
                        }
                    }
                }
            }
            // Combines the exit-code test with the earlier result, so an exception keeps this
            // false even if a process had started.
            result = ((string.IsNullOrWhiteSpace(command)) || (pro != null && pro.ExitCode == 0)) && result;
            if (pro != null) pro.Dispose();
            return result;
        }

        private static string CreateArgument(string[] args)
        {
            // Null or empty args give null Arguments; otherwise they are joined with single
            // spaces, so any quoting must already be in each string.
            if (args == null || args.Length == 0) return null;
            var sb = new StringBuilder();

            foreach(var s in args)
            {
                if(sb.Length > 0)
                {
                    sb.Append(" ");
                }
                sb.Append(s);
            }
            return sb.ToString();
        }
    }
}
