/*
 * The form runs a Runner's task groups once it is shown, listing each group as a row and moving
 * its icon through InProgress, Good or Bad as TaskGroupComplete events arrive. OnShown sets up the
 * runner from Arguments, fills the list, starts Run on a scheduler taken from the UI
 * synchronization context and waits on it. It then sets the log and error buttons from what the
 * runner collected. _currentItem is the state shared by SetCurrentTask and SetTaskIcon, so a row
 * must be selected before its icon is set. The command classes run external processes through
 * Helper.RunProcess and keep their error and log text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;

namespace Garletor.Tools.TaskRunner
{
    public class TaskRunnerForm : Form
    {
        /// <summary>
        /// Created in OnShown, so the button handlers rely on the form having been shown first.
        /// </summary>
        private Runner _runner;
        /// <summary>
        /// The row that SetTaskIcon changes; it is null when SetCurrentTask was given an index
        /// outside the list, and then icon changes do nothing.
        /// </summary>
        private ListViewItem _currentItem;
        private ImageList imageList;
        private TableLayoutPanel tableLayoutPanel1;
        private Button closeButton;
        private ListView listView;
        private Label titleLabel;
        private Button cmdError;
        private Button cmdLog;
        private IContainer components = null;
        public TaskRunnerForm()
        {
            InitializeComponent();
        }
        private Arguments _arguments;
        /// <summary>
        /// Must be set before the form is shown, because OnShown passes it to SetupTasks.
        /// </summary>
        public Arguments Arguments
        {
            get { return _arguments; }
            set { _arguments = value; }
        }
        protected override void OnShown(EventArgs e)
        {
            //------------------------------------------------
            // Initialise the state that we'll check in the
            // task (=thread) & event handler.
            //------------------------------------------------
            this._runner = new Runner();
            //-----------------------------------------------
            // Dialog Events
            //-----------------------------------------------
            this._runner.TaskGroupComplete += new EventHandler<TaskGroupCompleteArgs>(TaskGroupCompleted);
            // On failure no task runs, the list holds only LastError, and the buttons keep their
            // designer state: Log disabled and Show Errors hidden.
            if (_runner.SetupTasks(this.Arguments))
            {
                this.DisplayTasks();

                //-----------------------------------------------
                // Create the source used to cancel the run.
                //-----------------------------------------------
                this._runner.CancellationTokenSource = new CancellationTokenSource();

                //-----------------------------------------------
                // Get the scheduler for the current (UI)
                // synchronization context.
                //-----------------------------------------------
                TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();

                //-----------------------------------------------
                // Create the task that runs the task groups.
                //-----------------------------------------------
                var task = Task.Factory.StartNew(() =>
                                                        this._runner.Run(),
                                                        _runner.CancellationTokenSource.Token,
                                                        TaskCreationOptions.None, scheduler);

                //-----------------------------------------------
                // Wait for the task - we want it to run
                // synchronously so we don't close the dialog
                // before everything's done.
                //-----------------------------------------------
                try
                {
                    // OnShown does not return until Run has finished or faulted; a fault in Run
                    // arrives here wrapped in an AggregateException.
                    task.Wait();
                }
                catch (AggregateException ae)
                {
                    // The current row is marked bad and each inner failure joins the runner's
                    // errors, so Show Errors appears and lists it.
                    this.SetTaskIcon("Bad");
                    // Each inner exception goes to debug output, and it is added to Errors only
                    // when that list exists.
                    foreach (var ex in ae.InnerExceptions)
                    {
                        System.Diagnostics.Debug.WriteLine(ae.Message + " " + ex.Message);
                        if (this._runner.Errors != null) this._runner.Errors.Add(ex.Message);
                    }
                }
                finally
                {
                    // A new delegate with the same target and method compares equal, so this
                    // removes the handler added above.
                    this._runner.TaskGroupComplete -= new EventHandler<TaskGroupCompleteArgs>(TaskGroupCompleted);
                    // The Log button is enabled only when the runner logged at least one line.
                    this.SetLogButton(this._runner.Log != null && this._runner.Log.Count > 0);
                    // Show Errors appears only when the runner collected at least one error.
                    this.SetErrorButton(this._runner.Errors != null && this._runner.Errors.Count > 0);
                }
            }
            else
            {
                // The task rows are cleared, so the dialog shows just the setup error.
                listView.Items.Clear();
                var lvi = new ListViewItem(_runner.LastError);
                lvi.IndentCount = 1;
                listView.Items.Add(lvi);
            }
        }
        /// <summary>
        /// Adds one row per task group in TaskGroups order, so a row's index matches the Index that
        /// TaskGroupComplete reports. It then titles the form with the runner name and marks the
        /// first row InProgress; with no groups, SetCurrentTask(0) leaves _currentItem null and no
        /// icon is set.
        /// </summary>
        private void DisplayTasks()
        {
            listView.Items.Clear();

            ListViewItem lvi;
            //-----------------------------------------------
            // Populate the tasks to be performed.
            //-----------------------------------------------
            foreach (var tg in this._runner.TaskGroups)
            {
                lvi = new ListViewItem(tg.Name);
                lvi.IndentCount = 1;
                listView.Items.Add(lvi);
            }

            this.Text = _runner.Name;
            this.SetCurrentTask(0);
            this.SetTaskIcon("InProgress");
        }
        /// <summary>
        /// Called when the task-group completes. This is an event from the thread.
        /// </summary>
        private void TaskGroupCompleted(object sender, TaskGroupCompleteArgs e)
        {
            // get the state for this completion
            var success = e.Success;
            // Example with rows A, B, C: Index 0 succeeding marks A Good and B InProgress; Index 2
            // succeeding marks C Good, then SetCurrentTask(3) is out of range, so the InProgress
            // step is skipped.
            var i = e.Index;

            // switch the icon for the current task
            SetCurrentTask(i);
            // On failure the failed row stays current and is marked Bad, which lets OnShown's
            // catch block mark the same row.
            if (success)
            {
                SetTaskIcon("Good");

                // switch to the next task
                SetCurrentTask(i + 1);

                // set its in-progress icon
                SetTaskIcon("InProgress");
            }
            else
                SetTaskIcon("Bad");
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Errors are joined with a blank line between entries and shown in a modal MessageWindow
        /// titled with the form text plus " failed".
        /// </summary>
        private void cmdError_Click(object sender, EventArgs e)
        {
            var errors = _runner.Errors;
            var sb = new StringBuilder();
            foreach (var line in errors)
            {
                sb.Append(line);
                sb.Append("\r\n\r\n");
            }
            var mw = new MessageWindow();
            mw.SetText(sb.ToString());
            mw.SetTitle(this.Text + " failed");
            mw.ShowDialog();
        }

        /// <summary>
        /// Log entries are shown one per line, with a description and the "text" icon.
        /// </summary>
        private void cmdLog_Click(object sender, EventArgs e)
        {
            var logs = _runner.Log;
            var sb = new StringBuilder();
            foreach (var line in logs)
            {
                sb.Append(line);
                sb.Append("\r\n");
            }
            var mw = new MessageWindow();
            mw.SetText(sb.ToString());
            mw.SetTitle(this.Text + " - output");
            mw.SetDescription("These are the messages returned by the tasks:");
            mw.SetIcon("text");
            mw.ShowDialog();
        }

        /// <summary>
        /// When called off the UI thread it re-enters itself through Invoke, which waits until the
        /// UI thread has added a blank row and then the value, scrolled into view.
        /// </summary>
        private void AddNewItem(string val)
        {
            if (listView.InvokeRequired)
            {
                listView.Invoke(new Action<string>(AddNewItem), val);
            }
            else
            {
                listView.Items.Add(""); // empty line between
                listView.Items.Add(val).EnsureVisible();
            }
        }

        /// <summary>
        /// Uses the same pattern so Close always runs on the form's own thread.
        /// </summary>
        private void CloseApp()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(CloseApp));
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Runs on the list's thread; an index outside 0..Count-1 clears _currentItem instead of
        /// throwing.
        /// </summary>
        private void SetCurrentTask(int index)
        {
            if (listView.InvokeRequired)
            {
                listView.Invoke(new Action<int>(SetCurrentTask), index);
            }
            else
            {
                if (index < 0 || index >= this.listView.Items.Count)
                {
                    _currentItem = null;
                }
                else
                {
                    _currentItem = listView.Items[index];
                    _currentItem.EnsureVisible();
                }
            }
        }

        /// <summary>
        /// The error button is switched with Visible, while the log button below is switched with
        /// Enabled.
        /// </summary>
        private void SetErrorButton(bool val)
        {
            if (listView.InvokeRequired)
            {
                listView.Invoke(new Action<bool>(SetErrorButton), val);
            }
            else
            {
                cmdError.Visible = val;
            }
        }

        private void SetLogButton(bool val)
        {
            if (listView.InvokeRequired)
            {
                listView.Invoke(new Action<bool>(SetLogButton), val);
            }
            else
            {
                cmdLog.Enabled = val;
            }
        }

        /// <summary>
        /// The key must match a name set on imageList in InitializeComponent: InProgress, Good, Bad
        /// or Skipped.
        /// </summary>
        private void SetTaskIcon(string val)
        {
            if (listView.InvokeRequired)
            {
                listView.Invoke(new Action<string>(SetTaskIcon), val);
            }
            else
            {
                if (null != _currentItem)
                    _currentItem.ImageKey = val;
            }
        }

        /// <summary>
        /// Disposes the container that owns imageList before the base form cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The list spans all three columns of the row that takes the spare height; the buttons
        /// share row 3 as Show Errors, Show Log and Close. Close is both AcceptButton and
        /// CancelButton, so Enter and Escape both close the dialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.ColumnHeader tasksColumnHeader;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TaskRunnerForm));
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.listView = new System.Windows.Forms.ListView();
            this.titleLabel = new System.Windows.Forms.Label();
            this.cmdError = new System.Windows.Forms.Button();
            this.closeButton = new System.Windows.Forms.Button();
            this.cmdLog = new System.Windows.Forms.Button();
            tasksColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tasksColumnHeader
            // 
            tasksColumnHeader.Text = "Tasks";
            tasksColumnHeader.Width = 500;
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Magenta;
            this.imageList.Images.SetKeyName(0, "InProgress");
            this.imageList.Images.SetKeyName(1, "Good");
            this.imageList.Images.SetKeyName(2, "Bad");
            this.imageList.Images.SetKeyName(3, "Skipped");
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.listView, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.titleLabel, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.cmdError, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.closeButton, 2, 3);
            this.tableLayoutPanel1.Controls.Add(this.cmdLog, 1, 3);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 5;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(511, 613);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // listView
            // 
            this.listView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            tasksColumnHeader});
            this.tableLayoutPanel1.SetColumnSpan(this.listView, 3);
            this.listView.GridLines = true;
            this.listView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listView.Location = new System.Drawing.Point(3, 26);
            this.listView.Name = "listView";
            this.listView.ShowItemToolTips = true;
            this.listView.Size = new System.Drawing.Size(505, 555);
            this.listView.SmallImageList = this.imageList;
            this.listView.TabIndex = 1;
            this.listView.TabStop = false;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = System.Windows.Forms.View.Details;
            // 
            // titleLabel
            // 
            this.titleLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.titleLabel.AutoEllipsis = true;
            this.tableLayoutPanel1.SetColumnSpan(this.titleLabel, 3);
            this.titleLabel.Location = new System.Drawing.Point(3, 0);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(505, 23);
            this.titleLabel.TabIndex = 0;
            this.titleLabel.Text = "Please wait while the components are set up as required.";
            this.titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.titleLabel.UseMnemonic = false;
            // 
            // cmdError
            // 
            this.cmdError.Dock = System.Windows.Forms.DockStyle.Right;
            this.cmdError.Location = new System.Drawing.Point(217, 587);
            this.cmdError.Name = "cmdError";
            this.cmdError.Size = new System.Drawing.Size(93, 23);
            this.cmdError.TabIndex = 2;
            this.cmdError.Text = "&Show Errors...";
            this.cmdError.UseVisualStyleBackColor = true;
            this.cmdError.Visible = false;
            this.cmdError.Click += new System.EventHandler(this.cmdError_Click);
            // 
            // closeButton
            // 
            this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.Location = new System.Drawing.Point(415, 587);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(93, 23);
            this.closeButton.TabIndex = 4;
            this.closeButton.Text = "&Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // cmdLog
            // 
            this.cmdLog.Enabled = false;
            this.cmdLog.Location = new System.Drawing.Point(316, 587);
            this.cmdLog.Name = "cmdLog";
            this.cmdLog.Size = new System.Drawing.Size(93, 23);
            this.cmdLog.TabIndex = 3;
            this.cmdLog.Text = "Show &Log...";
            this.cmdLog.UseVisualStyleBackColor = true;
            this.cmdLog.Click += new System.EventHandler(this.cmdLog_Click);
            // 
            // TaskRunnerForm
            // 
            this.AcceptButton = this.closeButton;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(511, 613);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MinimumSize = new System.Drawing.Size(320, 400);
            this.Name = "ActivationForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GARLETOR MultiTerm Activation";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
    /// <summary>
    /// Command holds the path of the program to run, Run returns whether it succeeded, and Error
    /// and Log keep the text it produced.
    /// </summary>
    abstract class AbstractCommand : ICommand
    {
        private string _command;
        public string Command
        {
            get { return _command; }
            set { _command = value; }
        }
        private string _error;
        public string Error
        {
            get { return _error; }
            set { _error = value; }
        }
        private string _log;
        public string Log
        {
            get { return _log; }
            set { _log = value; }
        }
        public abstract bool Run(string[] args);
    }
    class RemoveProductsCommand : AbstractCommand
    {
        public RemoveProductsCommand()
        {
            // The msiexec.exe path is built from the folder that Variables.GetString returns for
            // "#System32Folder#".
            this.Command = System.IO.Path.Combine(Variables.GetString("#System32Folder#"), "msiexec.exe");
        }
        public override bool Run(string[] args)
        {
            // Creates the Windows Installer automation object from its ProgID so the installed
            // product codes can be listed.
            Type msType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
            WindowsInstaller.Installer ins = (WindowsInstaller.Installer)Activator.CreateInstance(msType);
            List<string> products = new List<string>();
            foreach (var product in ins.Products)
            {
                // Only installed products whose code exactly equals one of the args are kept;
                // repeated args do not repeat a product, and empty args leave the list empty, so
                // Run returns true without starting a process.
                if (args.Any(item => item == product.ToString()))
                {
                    products.Add(product.ToString());
                }
            }
            string log;
            string error;
            // Starting at true and using &= means one failed uninstall makes the result false
            // while the loop still tries the rest; with three products and the second failing, all
            // three run and false is returned.
            bool result = true;
            foreach (var product in products)
            {
                Debug.Print(String.Format("Remove product : {0}", product));
                // The error and log of each uninstall are added to Error and Log, and any failed
                // uninstall fails the command.
                result &= Helper.RunProcess(Command, new String[] {
                    String.Format
                    (   
                        "/x {0} /passive /norestart", 
                        product
                    )
                }, out error, out log);
                // Text is appended across products, and across calls to Run on the same instance.
                this.Error += error;
                this.Log += log;
            }
            return result;
        }        
    }
    /// <summary>
    /// Index is the zero-based position of the finished group, matching its row in the form's list;
    /// Success chooses between the Good and Bad icons.
    /// </summary>
    class TaskGroupCompleteArgs : EventArgs
    {
        private int _index;
        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }
        private bool _success;
        public bool Success
        {
            get { return _success; }
            set { _success = value; }
        }
    }
    class ExternalProgramCommand : AbstractCommand
    {
        public override bool Run(string[] args)
        {
            string error = String.Empty, log = String.Empty;
            // Error and Log are replaced rather than appended on each Run, so only the latest
            // call's output remains.
            var result = Helper.RunProcess(Command, args, out error, out log);
            this.Error = error;
            this.Log = log;
            return result;
        }
    }
}
