namespace Garletor.Tools.TaskRunner
{
	/// <summary>
	/// Condition that checks whether a process is running.
	/// </summary>
	internal class ProcessIsRunningCondition : ICondition
	{
		/// <summary>
		/// Checks if a process is running.
		/// </summary>
		public bool Check(string[] args)
		{
			// Only args[0] is used; an empty array throws IndexOutOfRangeException.
			return Helper.IsExeRunning(args[0]);
		}
	}
}
