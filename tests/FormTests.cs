/*
 * Drives TaskRunnerForm through its controls. A task file from TaskFile.Write is set as the
 * configuration, the form is shown and its queued messages are handled, and controls are then
 * looked up by name to check the group list, its status icons, the title and the button states.
 */
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

namespace Garletor.Tools.TaskRunner.Tests
{
    [TestFixture]
    public class FormTests
    {
        private static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all nested controls, and Single throws when no control or more than one has
            // the name, so a renamed control fails the test here.
            return (T)parent.Controls.Find(name, true).Single();
        }

        private static TaskRunnerForm OpenForm(string body)
        {
            var form = new TaskRunnerForm() { Arguments = new Arguments() { ConfigurationFile = TaskFile.Write(body) } };
            form.Show();
            // Lets queued window messages be handled, so the assertions see the form after its
            // groups have been run and marked.
            Application.DoEvents();
            return form;
        }

        [Test]
        public void FormListsTheGroupsMarksThemAndShowsErrorsAfterAFailure()
        {
            using (var form = OpenForm(
                "<TaskGroup Name=\"First\"><Task><Command>echo</Command><Parameter>one</Parameter></Task></TaskGroup>"
                + "<TaskGroup Name=\"Second\"><Task><Command>false</Command></Task></TaskGroup>"
                + "<TaskGroup Name=\"Third\"><Task><Command>echo</Command><Parameter>three</Parameter></Task></TaskGroup>"))
            {
                var items = Find<ListView>(form, "listView").Items.Cast<ListViewItem>();
                CollectionAssert.AreEqual(new[] { "First", "Second", "Third" }, items.Select(i => i.Text));
                // The second group runs /bin/false and is marked "Bad", and the test expects the
                // third group to keep an empty key after that failure.
                CollectionAssert.AreEqual(new[] { "Good", "Bad", "" }, items.Select(i => i.ImageKey));
                Assert.AreEqual("Test tasks", form.Text);
                Assert.IsTrue(Find<Button>(form, "cmdError").Visible);
            }
        }

        [Test]
        public void FormWithoutATaskFileShowsTheErrorAndNoErrorsButton()
        {
            // No ConfigurationFile is set, so the form has no task file to load.
            using (var form = new TaskRunnerForm() { Arguments = new Arguments() })
            {
                form.Show();
                Application.DoEvents();
                Assert.AreEqual("No configuration file is specified.", Find<ListView>(form, "listView").Items[0].Text);
                Assert.IsFalse(Find<Button>(form, "cmdError").Visible);
                Assert.IsFalse(Find<Button>(form, "cmdLog").Enabled);
            }
        }

        [Test]
        public void ShowLogFillsAMessageWindowWithTheLog()
        {
            using (var form = OpenForm("<TaskGroup Name=\"Only\"><Task><Command>echo</Command><Parameter>logged line</Parameter></Task></TaskGroup>"))
            {
                Assert.IsFalse(Find<Button>(form, "cmdError").Visible);
                string shown = null, title = null;
                // Polls every 50 ms for an open MessageWindow, copies its text and title, then
                // closes it. The timer is stopped first so it reads the window only once.
                var timer = new Timer() { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    var window = Application.OpenForms.OfType<MessageWindow>().FirstOrDefault();
                    if (window == null) return;
                    timer.Stop();
                    shown = Find<TextBox>(window, "textBox").Text;
                    title = window.Text;
                    window.Close();
                };
                timer.Start();
                // The assertions below need the tick to have run before this returns, which holds
                // when the click shows the window modally and the timer ticks inside that dialog's
                // message loop.
                Find<Button>(form, "cmdLog").PerformClick();

                Assert.AreEqual("Test tasks - output", title);
                StringAssert.Contains("Running task group: Only\r\n", shown);
                StringAssert.Contains("logged line", shown);
            }
        }
    }
}
