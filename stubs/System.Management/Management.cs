// Stand-in for System.Management (WMI), used only by the non-Windows build of the worker:
// it answers queries over Win32_Process from this machine's process list, with Name, ExecutablePath
// and the method GetOwner.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only the FROM clause is checked and every running process is returned, so a WHERE
            // clause or select list in the query is ignored here, whereas WMI filters by them.
            if (!Regex.IsMatch(_query ?? string.Empty, @"\bFROM\s+Win32_Process\b", RegexOptions.IgnoreCase))
            {
                throw new NotSupportedException("This stand-in serves only Win32_Process: " + _query);
            }

            var objects = new List<ManagementObject>();
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        objects.Add(new ManagementObject(process.Id, process.ProcessName));
                    }
                    catch (InvalidOperationException)
                    {
                        // The process ended while it was read
                    }
                }
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly int _processId;

        internal ManagementObject(int processId, string name)
        {
            _processId = processId;
            _properties["Name"] = name;
            _properties["ExecutablePath"] = ReadExecutablePath(processId);
        }

        /// <summary>
        /// A property name that is not defined gives null in this stub, unlike WMI, which throws a
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] => _properties.TryGetValue(propertyName, out object value) ? value : null;

        /// <summary>
        /// GetOwner fills args with the owner's user name and domain and returns 0; 2 when the owner can't be read.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner")
            {
                throw new NotSupportedException("This stand-in serves only GetOwner: " + methodName);
            }

            string user = ReadOwner(_processId);
            if (user == null)
            {
                return 2u;
            }
            args[0] = user;
            if (args.Length > 1)
            {
                // The domain slot gets this machine's name here, whereas WMI's GetOwner returns
                // the domain of the process owner's account.
                args[1] = Environment.MachineName;
            }
            return 0u;
        }

        public void Dispose()
        {
        }

        private static string ReadExecutablePath(int processId)
        {
            try
            {
                return new FileInfo($"/proc/{processId}/exe").LinkTarget;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadOwner(int processId)
        {
            try
            {
                string uidLine = File.ReadLines($"/proc/{processId}/status").First(l => l.StartsWith("Uid:"));
                string uid = uidLine.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
                string userName = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length > 2 && f[2] == uid)?[0];
                return userName ?? uid;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
