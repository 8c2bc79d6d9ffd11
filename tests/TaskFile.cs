/*
 * Builds task files for tests. Write saves a Tasks document named "Test tasks" that declares echo
 * and false from /bin and wraps the caller's groups, and Run loads such a file into a Runner and
 * runs it.
 */
using System;
using System.IO;
using System.Threading;

namespace Garletor.Tools.TaskRunner.Tests
{
    /// <summary>
    /// Writes a task file with the given groups and tools from /bin, and runs it through Runner.
    /// </summary>
    internal static class TaskFile
    {
        public static string Write(string body)
        {
            // A new GUID for each call keeps repeated tests from sharing a file.
            var path = Path.Combine(Path.GetTempPath(), "taskrunner-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, "<Tasks Name=\"Test tasks\"><Tools>"
                + "<Tool><Name>echo</Name><Path>/bin</Path></Tool>"
                + "<Tool><Name>false</Name><Path>/bin</Path></Tool>"
                + "</Tools>" + body + "</Tasks>");
            return path;
        }

        public static Runner Run(string body)
        {
            var runner = new Runner();
            // A file that fails to load surfaces as an exception carrying the runner's own error
            // text.
            if (!runner.SetupTasks(new Arguments() { ConfigurationFile = Write(body) }))
                throw new InvalidOperationException(runner.LastError);
            runner.CancellationTokenSource = new CancellationTokenSource();
            runner.Run();
            return runner;
        }
    }
}
