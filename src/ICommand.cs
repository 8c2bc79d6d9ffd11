/*
 * Contracts for commands that run with string arguments and report error and log text, and for
 * conditions that decide whether a task runs.
 */
namespace Garletor.Tools.TaskRunner
{
    internal interface ICommand
    {
        bool Run(string[] args);
        string Error { get; set; }
        string Log { get; set; }

    }

    internal interface ICondition
    {
        bool Check(string[] args);
    }
}
