namespace Garletor.Tools.TaskRunner
{
	/// <summary>
	/// Class that wraps the program's arguments.
	/// </summary>
	public class Arguments
	{
		private string _ConfigurationFile;
		
		/// <summary>
		/// Configuration file path+name for this job.
		/// </summary>
		public string ConfigurationFile
		{
			// No validation is done; the value may be null or point to a file that does not exist.
			get{return _ConfigurationFile;}
			set{_ConfigurationFile = value;}
		}
	}
}
