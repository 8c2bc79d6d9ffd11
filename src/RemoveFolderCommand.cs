/*
 * Deletes each listed directory, with all its contents, after expanding environment variables and
 * resolving it against the assembly folder. Missing directories and delete exceptions are only
 * logged, and the command always returns true.
 */
using System;
using System.Linq;
using System.Text;
 
using System.IO;

namespace Garletor.Tools.TaskRunner
{
    internal class RemoveFolderCommand : AbstractCommand
    {
        public override bool Run(string[] args)
        {
            var logBuilder = new StringBuilder();
            foreach(var dir in args)
            {
                logBuilder.Append("Remove Directry: ").Append(dir).Append(Environment.NewLine);
                var value = Environment.ExpandEnvironmentVariables(dir);
                var folder = Path.Combine(Helper.GetAppFolder(),value);
                 
                if (Directory.Exists(folder))
                {
                    logBuilder.Append("Full path: ").Append(folder).Append(Environment.NewLine);
                    try
                    {
                        // The recursive flag removes non-empty folders too.
                        Directory.Delete(folder, true);
                    }
                    catch (Exception ex)
                    {
                        logBuilder.Append("  ").Append(ex.Message).Append(Environment.NewLine);
                    }
                }
                else
                {
                    // A missing path is logged here rather than treated as a failure.
                    logBuilder.Append("  ").Append("Ignored because the path cannot be found.").Append(Environment.NewLine);
                }
            }
            this.Log = logBuilder.ToString();
            return true;
        }
    }
}
