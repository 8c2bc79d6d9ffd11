/*
 * Tests how Variables.Init fills the static Variables.List from a variables.xml in the current
 * folder and from registry keys, and how AlternateRegistryKey opens hives and keys. Each test
 * starts with the list cleared and the working folder saved, and the folder is restored afterwards
 * because the XML test changes it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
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
            // The list is static, so values from an earlier test's Init could otherwise still be
            // present.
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
            // Init looks for variables.xml in the current folder, so the test moves into a fresh
            // folder holding only this file.
            Environment.CurrentDirectory = folder;

            Variables.Init();

            Assert.AreEqual("/opt/tools", Variables.GetString("#ToolFolder#"));
            Assert.AreEqual("plain", Variables.GetString("plain"));
            // A name wrapped in # is looked up, text without # comes back unchanged, and an
            // unknown name gives null.
            Assert.IsNull(Variables.GetString("#Unknown#"));
            // An override is a string, so it no longer reads as a condition.
            Assert.IsFalse(Variables.GetCondition("IsVista"));
            Assert.AreEqual(IntPtr.Size == 8, Variables.GetCondition("IsWindows64"));
            Assert.AreEqual("/usr/share/applications", Variables.GetString("#StartMenuPrograms#"));
        }

        [Test]
        public void Core2009PathsAreReadThroughTheAlternateRegistryKey()
        {
            // A 64-bit process looks under Wow6432Node, as the code does on 64-bit Windows.
            var software = IntPtr.Size == 8 ? @"SOFTWARE\Wow6432Node" : "SOFTWARE";
            var clsid = (IntPtr.Size == 8 ? @"Wow6432Node\CLSID" : "CLSID") + @"\{AA4CB820-AF6B-4966-B572-3856852B833F}";
            Registry.LocalMachine.CreateSubKey(software + @"\Microsoft\Windows\CurrentVersion\Uninstall\{A1CC3003-50E3-4EBA-965A-377250B576BF}").Close();
            using (var key = Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32"))
                key.SetValue("CodeBase", "file:///C:/Program Files/GARLETOR/MultiTerm 2009 & Co/Core.dll");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\105192BEA8539E65791ED756B561EC7F"))
                key.SetValue("235754E5FE90C2D45847E9D0FB9915A7", @"C:\Program Files\GARLETOR\MultiTerm\MultiTerm.exe", RegistryValueKind.ExpandString);

            Variables.Init();

            Assert.AreEqual("MT SP3", Variables.GetString("#Core2009InstalledVersion#"));
            // The expected folder is the CodeBase file URI with the scheme and file name removed
            // and the slashes turned into backslashes, with the space and the "&" kept.
            Assert.AreEqual(@"C:\Program Files\GARLETOR\MultiTerm 2009 & Co", Variables.GetString("#Core2009InstallFolder#"));
            Assert.AreEqual(@"C:\Program Files\GARLETOR\MultiTerm", Variables.GetString("#Mt2009InstallFolder#"));

            // With the class entry gone, the test expects Is2009Installed to stay true because of
            // the uninstall key, while neither the folder nor the version is added.
            Registry.ClassesRoot.DeleteSubKeyTree(clsid);
            Variables.List.Clear();
            Variables.Init();

            Assert.IsTrue(Variables.GetCondition("Is2009Installed"));
            Assert.IsFalse(Variables.List.ContainsKey("Core2009InstallFolder"));
            Assert.IsFalse(Variables.List.ContainsKey("Core2009InstalledVersion"));
        }

        [Test]
        public void AlternateRegistryKeyOpensAHiveReadsQWordsAndIgnoresTheCulture()
        {
            const string components = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\105192BEA8539E65791ED756B561EC7F";
            using (var key = Registry.LocalMachine.CreateSubKey(components))
                key.SetValue("Size", 5000000000L, RegistryValueKind.QWord);

            // "HKLM" alone opens the hive root, and a QWord value comes back as a long, here one
            // above Int32.MaxValue.
            using (var hive = AlternateRegistryKey.GetAlternateRegistryKey("HKLM"))
            using (var key = hive.OpenSubKey(components))
                Assert.AreEqual(5000000000L, key.GetValue("Size"));

            var culture = Thread.CurrentThread.CurrentCulture;
            // Under tr-TR, "i" upper-cases to a dotted capital I, so this checks that the full key
            // path still resolves under culture-sensitive case mapping.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                Assert.IsNotNull(AlternateRegistryKey.GetAlternateRegistryKey(@"HKLM\" + components));
            }
            finally
            {
                // Restoring the culture in finally keeps a failing assertion from leaving later
                // tests in the Turkish culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
