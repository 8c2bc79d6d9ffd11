/*
 * Deletes each listed file, resolved against the assembly folder after environment variables are
 * expanded, and records each path and any exception message in Log. It always returns true.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
namespace Garletor.Tools.TaskRunner
{
    internal class RemoveFileCommand : AbstractCommand
    {
        public override bool Run(string[] args)
        {
            var logBuilder = new StringBuilder();
            foreach (var fn in args)
            {
                logBuilder.Append("Remove file: ").Append(fn).Append(Environment.NewLine);
                var value = Environment.ExpandEnvironmentVariables(fn);
                // An absolute path after expansion replaces the app folder in Path.Combine.
                var fullpath = Path.Combine(Helper.GetAppFolder(), value);
                try
                {
                    logBuilder.Append("Full path: ").Append(fullpath).Append(Environment.NewLine);
                    if (File.Exists(fullpath))
                    {
                        // Files that don't exist are skipped silently.
                        File.Delete(fullpath);
                    } 
                }
                catch (Exception ex)
                {
                    logBuilder.Append("  ").Append(ex.Message).Append(Environment.NewLine);
                }
            }
            this.Log = logBuilder.ToString();
            return true;
        }
    }
}
