// Stand-in for WMI, the Windows service behind System.Management, which these machines lack.
// Only what TaskRunner calls is here: a query of Win32_Process lists this machine's running
// processes, each with ExecutablePath, the full path of its executable (the target of
// /proc/<pid>/exe; null where it can't be read, as WMI gives for processes it may not see).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Mono.Unix;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (_query.IndexOf("Win32_Process", StringComparison.OrdinalIgnoreCase) < 0)
                throw new NotSupportedException("Only Win32_Process can be queried here: " + _query);
            var processes = new List<ManagementObject>();
            foreach (var folder in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(folder), out pid))
                    processes.Add(new ManagementObject(ReadLink(Path.Combine(folder, "exe"))));
            }
            return new ManagementObjectCollection(processes);
        }

        private static string ReadLink(string path)
        {
            try
            {
                return new UnixSymbolicLinkInfo(path).ContentsPath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        internal ManagementObject(string executablePath)
        {
            _properties["ExecutablePath"] = executablePath;
        }

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }
    }
}
