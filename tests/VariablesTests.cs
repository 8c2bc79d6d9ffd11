using System;
using System.IO;
using NUnit.Framework;

namespace Garletor.Tools.TaskRunner.Tests
{
    [TestFixture]
    public class VariablesTests
    {
        private string _previousFolder;

        [SetUp]
        public void ClearVariables()
        {
            _previousFolder = Environment.CurrentDirectory;
            Variables.List.Clear();
        }

        [TearDown]
        public void RestoreFolder()
        {
            Environment.CurrentDirectory = _previousFolder;
        }

        [Test]
        public void VariablesXmlOverrideReachesGetString()
        {
            var folder = Path.Combine(Path.GetTempPath(), "taskrunner-vars-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "variables.xml"),
                "<variables><variable Name=\"ToolFolder\" Value=\"/opt/tools\"/><variable Name=\"IsVista\" Value=\"true\"/></variables>");
            Environment.CurrentDirectory = folder;

            Variables.Init();

            Assert.AreEqual("/opt/tools", Variables.GetString("#ToolFolder#"));
            Assert.AreEqual("plain", Variables.GetString("plain"));
            Assert.IsNull(Variables.GetString("#Unknown#"));
            // An override is a string, so it no longer reads as a condition.
            Assert.IsFalse(Variables.GetCondition("IsVista"));
            Assert.AreEqual(IntPtr.Size == 8, Variables.GetCondition("IsWindows64"));
            Assert.AreEqual("/usr/share/applications", Variables.GetString("#StartMenuPrograms#"));
        }
    }
}
