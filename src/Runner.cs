/*
 * Loads task groups from an XML configuration and runs them in order. SetupTasks must be called
 * first: it finds command and condition types in this assembly by reflection, then reads the named
 * tools and the task groups. Run then executes each group's tasks in sequence. A task whose
 * condition check fails is skipped. Each task's command is found by type full name or by tool
 * name, and the first failing group ends the run. A TaskGroupComplete event is raised after every
 * group that was started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.IO;

namespace Garletor.Tools.TaskRunner
{
    internal class Runner
    {
        private string _name;

        private List<TaskGroup> _taskGroups;
        private Dictionary<string, string> _tools;
        private List<Type> _commandTypes;
        private List<Type> _conditionTypes;
        private List<string> _errors;
        private List<string> _log;
        public event EventHandler<TaskGroupCompleteArgs> TaskGroupComplete;
        public List<string> Log
        {
            get { return _log; }
        }

        public List<string> Errors { get { return _errors; } }

        public CancellationTokenSource CancellationTokenSource { get; set; }

        public List<TaskGroup> TaskGroups
        {
            get { return _taskGroups; }
        }

        public string Name
        {
            get { return _name; }
        }

        public bool Success { get; set; }

        public string LastError { get; set; }

        /// <summary>
        /// Returns false with LastError set when the file name is missing, the file doesn't exist,
        /// or loading and parsing throws. For example, a missing Name attribute or a duplicate tool
        /// name throws inside the try.
        /// </summary>
        public bool SetupTasks(Arguments arguments)
        {
            // Only concrete ICommand implementations can be chosen by the Command element.
            _commandTypes = GetType().Assembly.GetTypes().Where(x => (typeof(ICommand).IsAssignableFrom(x)) && (!x.IsAbstract)).ToList();
            _conditionTypes = GetType().Assembly.GetTypes().Where(x => (typeof(ICondition).IsAssignableFrom(x))).ToList();
            _taskGroups = new List<TaskGroup>();
            if ((arguments == null) || (string.IsNullOrEmpty(arguments.ConfigurationFile)))
            {
                LastError = "No configuration file is specified.";
                return false;
            }
            string filename = Path.Combine(Helper.GetAppFolder(), arguments.ConfigurationFile);
            if (!File.Exists(filename))
            {
                LastError = string.Format("Cannot find configuration file: {0}.", filename);
                return false;
            }
            try
            {
                var doc = XDocument.Load(filename);
                // Uses the first Tasks element found anywhere in the document.
                var rootElement = doc.Descendants("Tasks").FirstOrDefault();
                _name = rootElement.Attribute("Name").Value;
                InitTools(rootElement);
                InitTasks(rootElement);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Errors and Log are recreated on every call. Success holds the result of the last group
        /// run and is left unchanged when there are no groups.
        /// </summary>
        public void Run()
        {
            _errors = new List<string>();
            _log = new List<string>();
            for (int groupIndex= 0 ;groupIndex < _taskGroups.Count ;groupIndex++)
            {
                var taskGroup = _taskGroups[groupIndex];
                try
                {
                    // CancellationTokenSource must be set before this point, because RunTaskGroup
                    // reads its token before each task.
                    Success = RunTaskGroup(taskGroup);
                    if (!Success)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // A cancellation request surfaces here as an OperationCanceledException and is
                    // recorded like any other error.
                    var errorMsg = string.Format("Errors when running task group: {0}", taskGroup.Name) + Environment.NewLine + ex.Message;
                    _errors.Add(errorMsg);
                    _log.Add(errorMsg);
                    Success = false;
                    return;
                }
                finally
                {
                    // This runs even on the early returns, so the last event reports the failing
                    // group's index with Success false.
                    OnTaskGroupComplete(Success, groupIndex);
                }
            }
        }

        /// <summary>
        /// Returns the result of the last command that actually ran, so a group whose tasks were
        /// all skipped returns true. It stops at the first command that returns false.
        /// </summary>
        private bool RunTaskGroup(TaskGroup taskGroup)
        {
            _log.Add(string.Format("Running task group: {0}", taskGroup.Name));
            var result = true;
            foreach (var userTask in taskGroup.Tasks)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();
                if (userTask.Condition != null)
                {
                    var condition = CreateCondition(userTask.Condition);
                    if (!condition.Check(userTask.Condition.Parameters))
                    {
                        continue;
                    }
                }
                var command = CreateCommand(userTask);
                result = command.Run(userTask.Parameters);
                // Log and error text are copied only when non-blank, and errors are added to both
                // lists.
                if (!string.IsNullOrWhiteSpace(command.Log)) _log.Add(command.Log);
                if (!string.IsNullOrWhiteSpace(command.Error)) 
                { 
                    _errors.Add(command.Error);
                    _log.Add(command.Error);
                }
                if (!result)
                {
                    break;
                }
            }
            return result;
        }

        private void OnTaskGroupComplete(bool success, int index)
        {
            if (TaskGroupComplete != null)
            {
                TaskGroupComplete(this, new TaskGroupCompleteArgs() { Success = success, Index = index });
            }
        }

        private ICondition CreateCondition(Condition condition)
        {
            // Matches on the full type name, for example
            // "Garletor.Tools.TaskRunner.RemoveFileCommand", and returns null when nothing
            // matches.
            var type = _conditionTypes.FirstOrDefault(x => x.FullName == condition.Name);
            if (type != null)
            {
                return Activator.CreateInstance(type) as ICondition;
            }
            return null;
        }

        /// <summary>
        /// Lookup order: a blank command gives an ExternalProgramCommand with null Command. Next
        /// comes a command type matching the full name, then a configured tool name mapped to its
        /// full path. Otherwise the result is null.
        /// </summary>
        private ICommand CreateCommand(UserTask userTask)
        {
            if (string.IsNullOrWhiteSpace(userTask.Command))
            {
                return new ExternalProgramCommand() { Command = null };
            }
            var type = _commandTypes.FirstOrDefault(x => x.FullName == userTask.Command);
            if (type != null)
            {
                return Activator.CreateInstance(type) as ICommand;
            }
            if (_tools.ContainsKey(userTask.Command))
            return new ExternalProgramCommand() { Command = _tools[userTask.Command] };
            return null;
        }
        private void InitTools(XElement root)
        {
            _tools = new Dictionary<string, string>();
            var tools = root.Element("Tools");
            if(tools != null)
            { 
                foreach(var tool in tools.Descendants("Tool"))
                {
                    var name = tool.Element("Name").Value;
                    var path = tool.Element("Path").Value;
                    // With Path "bin" and Name "x.exe", the entry becomes app folder\bin\x.exe,
                    // after Path is passed through Variables.GetString.
                    var fullPath = Path.Combine(Path.Combine(Helper.GetAppFolder(), Variables.GetString(path)), name);
                    // Dictionary.Add throws on a repeated tool name, which SetupTasks reports as
                    // LastError.
                    _tools.Add(name, fullPath);
                }
            }
        }
        private void InitTasks(XElement root)
        {
            _taskGroups = new List<TaskGroup>();
            // Descendants includes nested TaskGroup elements, and groups keep document order.
            foreach (var taskgroup in root.Descendants("TaskGroup"))
            {
                var name = taskgroup.Attribute("Name").Value;
                var tasks = new List<UserTask>();
                foreach (var t in taskgroup.Elements("Task"))
                {
                    var commandElement = t.Element("Command");
                    // A missing Command element stays null, which CreateCommand treats as an
                    // external launch of the parameters.
                    var command = commandElement == null ? null : commandElement.Value;
                    var paramsList = new List<string>();
                    var  parametersRef = t.Element("ParametersRef");
                    // A ParametersRef takes precedence, and the task's own Parameter elements are
                    // ignored. The reference is looked up among the root's direct Parameters
                    // children by Name, and an unmatched reference leaves the list empty.
                    if (parametersRef != null)
                    {
                        var parametersElement = root.Elements("Parameters").FirstOrDefault(x => x.Attribute("Name").Value == parametersRef.Value);
                        if(parametersElement != null)
                        { 
                            paramsList.AddRange(parametersElement.Elements("Parameter").Select(x => x.Value));
                        }
                    }
                    else
                    {
                        paramsList.AddRange(t.Elements("Parameter").Select(x => x.Value));
                    }
                    var userTask = new UserTask()
                         {
                             Command = command,
                             Parameters = paramsList.ToArray(),
                         };
                    var conditionElement = t.Element("Condition");
                    if(conditionElement != null)
                    {
                        var conditionName = conditionElement.Attribute("Name").Value;
                        var conditionParams = conditionElement.Elements("Parameter").Select(x => x.Value).ToArray();
                        userTask.Condition = new Condition()
                                                 {
                                                     Name = conditionName,
                                                     Parameters =  conditionParams
                                                 };
                    }
                    tasks.Add(userTask);
                }
                var taskGroup = new TaskGroup() 
                                    { 
                                        Name = name,
                                        Tasks = tasks.ToArray(),
                                    };
                _taskGroups.Add(taskGroup);
            }
            
        }
        private void OnError(string errorMessage)
        {

        }

    }

    /// <summary>
    /// Holds a condition's type full name and its parameters, as read from a task's Condition
    /// element.
    /// </summary>
    public class Condition
    {
        public string Name { get; set; }
        public string[] Parameters { get; set; }
    }
}
