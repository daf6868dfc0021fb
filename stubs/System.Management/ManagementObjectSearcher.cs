// Stand-in for the Windows device list (WMI): it holds only the members that SystemInformation
// calls. "SELECT * FROM <Class>" gives one object for each file named "*.<Class>" in the working
// folder, and each line of such a file is one "Name=Value" property.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management {
    // Dispose has nothing to release in this stand-in, which holds no native WMI objects.
    public class ManagementObjectSearcher : IDisposable {
        private readonly string _className;

        public ManagementObjectSearcher(string scope, string query) {
            _className = query.Substring(query.LastIndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
        }

        public ManagementObjectCollection Get() {
            var objects = new ManagementObjectCollection();
            foreach (var file in Directory.GetFiles(Directory.GetCurrentDirectory(), "*." + _className)) {
                objects.Add(new ManagementObject(File.ReadAllLines(file)));
            }
            return objects;
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable {
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable {
        // Property names match case-insensitively, as in WMI.
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string[] lines) {
            foreach (var line in lines) {
                var separator = line.IndexOf('=');
                if (separator > 0) {
                    _properties[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
        }

        // An unknown property is null.
        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;

        public void Dispose() { }
    }
}
