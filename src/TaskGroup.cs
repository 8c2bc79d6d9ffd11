using System;

namespace Garletor.Tools.TaskRunner
{
	/// <summary>
	/// Class that mirrors a XElement item for a group of tasks.
	/// </summary>
	internal class TaskGroup
	{
		private string _Name;
		private string _Description;
		/// <summary>
		/// Task order in this array is the order in which the tasks are stored; the array may be
		/// null when no tasks have been assigned.
		/// </summary>
		private UserTask[] _Tasks;

		/// <summary>
		/// Name for the group of tasks. 
		/// </summary>
		public string Name
		{
			get{return _Name;}
			set{_Name = value;}
		}

		/// <summary>
		/// Description (optional).
		/// </summary>
		public string Description
		{
			get{return _Description;}
			set{_Description = value;}
		}

		/// <summary>
		/// Array of user tasks.
		/// </summary>
		public UserTask[] Tasks
		{
			get{return _Tasks;}
			set{_Tasks = value;}
		}
	}
}
