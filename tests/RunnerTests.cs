using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NUnit.Framework;

namespace Garletor.Tools.TaskRunner.Tests
{
    [TestFixture]
    public class RunnerTests
    {
        [Test]
        public void SetupTasksReportsAMissingOrAbsentTaskFile()
        {
            var runner = new Runner();
            // The same runner is reused, and each failed setup replaces LastError.
            Assert.IsFalse(runner.SetupTasks(new Arguments()));
            Assert.AreEqual("No configuration file is specified.", runner.LastError);

            var missing = Path.Combine(Path.GetTempPath(), "no-such-tasks.xml");
            Assert.IsFalse(runner.SetupTasks(new Arguments() { ConfigurationFile = missing }));
            Assert.AreEqual("Cannot find configuration file: " + missing + ".", runner.LastError);
        }

        /// <summary>
        /// The timeout turns a hang on a full output pipe into a failure.
        /// </summary>
        [Test, Timeout(30000)]
        public void ToolExitCodeDecidesItsGroupAndItsOutputReachesTheLog()
        {
            var runner = TaskFile.Run(
                "<TaskGroup Name=\"Good\"><Task><Command>echo</Command><Parameter>tool output</Parameter></Task></TaskGroup>"
                + "<TaskGroup Name=\"Bad\"><Task><Command>false</Command></Task></TaskGroup>"
                + "<TaskGroup Name=\"Never\"><Task><Command>echo</Command><Parameter>never run</Parameter></Task></TaskGroup>");

            Assert.IsFalse(runner.Success);
            var log = string.Join("\n", runner.Log);
            StringAssert.Contains("tool output", log);
            // A failed group stops the run, so later groups never start.
            StringAssert.DoesNotContain("never run", log);
            Assert.AreEqual(1, runner.Errors.Count);
            // /bin/false exits with 1, and only that one error is recorded.
            StringAssert.Contains("Exit code = 1", runner.Errors[0]);

            // More output than a pipe holds reaches the log whole, with no hang.
            var longLine = new string('x', 100000);
            runner = TaskFile.Run("<TaskGroup Name=\"Long\"><Task><Command>echo</Command><Parameter>" + longLine + "</Parameter></Task></TaskGroup>");
            Assert.IsTrue(runner.Success);
            StringAssert.Contains(longLine, string.Join("\n", runner.Log));
        }

        [Test]
        public void ParametersRefTaskRunsWithItsNamedParameters()
        {
            var runner = TaskFile.Run(
                "<Parameters Name=\"Greeting\"><Parameter>named</Parameter><Parameter>set</Parameter></Parameters>"
                + "<TaskGroup Name=\"Ref\"><Task><Command>echo</Command><ParametersRef>Greeting</ParametersRef>"
                + "<Parameter>inline</Parameter></Task></TaskGroup>");

            Assert.IsTrue(runner.Success);
            // The trailing newline shows that the named set ends the echoed line, so the inline
            // parameter is not placed after it.
            StringAssert.Contains("named set\n", string.Join("\n", runner.Log));
        }

        [Test]
        public void RemoveCommandsDeleteBelowTheAppFolder()
        {
            var file = Path.Combine(Helper.GetAppFolder(), "remove-me.txt");
            var folder = Path.Combine(Helper.GetAppFolder(), "remove-me");
            File.WriteAllText(file, "x");
            Directory.CreateDirectory(Path.Combine(folder, "inner"));

            // Paths are relative to the app folder. A path that is missing is logged and ignored,
            // and Success stays true.
            var runner = TaskFile.Run("<TaskGroup Name=\"Clean\">"
                + "<Task><Command>Garletor.Tools.TaskRunner.RemoveFileCommand</Command><Parameter>remove-me.txt</Parameter></Task>"
                + "<Task><Command>Garletor.Tools.TaskRunner.RemoveFolderCommand</Command><Parameter>remove-me</Parameter><Parameter>not-there</Parameter></Task>"
                + "</TaskGroup>");

            Assert.IsTrue(runner.Success);
            Assert.IsFalse(File.Exists(file));
            Assert.IsFalse(Directory.Exists(folder));
            StringAssert.Contains("Ignored because the path cannot be found.", string.Join("\n", runner.Log));
        }

        [Test]
        public void EmptyCommandStartsItsParameterThroughTheShell()
        {
            var marker = Path.Combine(Path.GetTempPath(), "taskrunner-opened-" + Guid.NewGuid().ToString("N"));
            var script = marker + ".sh";
            File.WriteAllText(script, "#!/bin/sh\ntouch " + marker + "\n");
            // The shell can start the script only with its execute bit set.
            Mono.Unix.Native.Syscall.chmod(script, Mono.Unix.Native.FilePermissions.ACCESSPERMS);

            var runner = TaskFile.Run("<TaskGroup Name=\"Open\"><Task><Parameter>" + script + "</Parameter></Task></TaskGroup>");

            Assert.IsTrue(runner.Success);
            StringAssert.Contains("start " + script, string.Join("\n", runner.Log));
            // The started program is not waited for, so this polls for its marker for up to 50 ×
            // 100 ms = 5 s.
            for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
            Assert.IsTrue(File.Exists(marker));
        }

        [Test]
        public void ConditionRunsATaskOnlyWhileItsProcessRuns()
        {
            using (var sleeper = Process.Start("/bin/sleep", "30"))
            {
                try
                {
                    // The running sleep is found though the name is given in capitals, so the name
                    // match ignores case. The second condition is false, so /bin/false never runs.
                    var runner = TaskFile.Run("<TaskGroup Name=\"Conditional\">"
                        + "<Task><Command>echo</Command><Parameter>sleep runs</Parameter>"
                        + "<Condition Name=\"Garletor.Tools.TaskRunner.ProcessIsRunningCondition\"><Parameter>SLEEP</Parameter></Condition></Task>"
                        + "<Task><Command>false</Command>"
                        + "<Condition Name=\"Garletor.Tools.TaskRunner.ProcessIsRunningCondition\"><Parameter>no-such-program.exe</Parameter></Condition></Task>"
                        + "</TaskGroup>");

                    Assert.IsTrue(runner.Success);
                    Assert.IsEmpty(runner.Errors);
                    StringAssert.Contains("sleep runs", string.Join("\n", runner.Log));
                }
                finally
                {
                    // Disposing the Process does not stop it, so without this the sleeper would
                    // outlive the test by up to 30 s.
                    sleeper.Kill();
                }
            }
        }
    }
}
