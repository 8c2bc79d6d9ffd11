using System;

namespace Garletor.Tools.TaskRunner
{
	/// <summary>
	/// Element for a task and its parameters.
	/// </summary>
	public class UserTask
	{
		private string _Command;
		private string[] _Parameters;
		private Condition _Condition;

		/// <summary>
		/// Command (name or action).
		/// </summary>
		public string Command
		{
			get{return _Command;}
			set{_Command = value;}            
		}

		/// <summary>
		/// Array of strings representing the task's parameters.
		/// </summary>
		public string[] Parameters
		{
			get
			{
				// Returns the stored array itself rather than a copy, so callers that change
				// elements change the task's parameters.
				return _Parameters;
			}
			set
			{
				_Parameters = value;
			}
		}

		/// <summary>
		/// Condition for this task.
		/// </summary>
		public Condition Condition
		{
			// May be null; nothing here supplies a default condition.
			get{return _Condition;}
			set{_Condition = value;}
		}
	}
}
