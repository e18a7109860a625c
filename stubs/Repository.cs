// Stand-in for Windows' WMI: the repository of namespaces, classes and instances, kept in one XML
// file so that what one run writes the next one reads.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management {
    /// <summary>
    /// The file holds nested namespace elements; a namespace holds class elements, each with its
    /// property definitions and its instances. Names compare without regard to case.
    /// </summary>
    internal static class Repository {
        private static string FilePath {
            get {
                string folder = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
                if (string.IsNullOrEmpty(folder)) {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WmiStandIn");
                }
                return Path.Combine(folder, "repository.xml");
            }
        }

        internal static XElement Load() {
            if (File.Exists(FilePath)) {
                return XElement.Load(FilePath);
            }
            return new XElement("wmi", new XElement("namespace", new XAttribute("name", "root"),
                new XElement("namespace", new XAttribute("name", "cimv2"))));
        }

        internal static void Save(XElement repository) {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            repository.Save(FilePath);
        }

        internal static bool Same(string a, string b) {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static XElement Named(XElement parent, string element, string name) {
            return parent.Elements(element).FirstOrDefault(e => Same((string)e.Attribute("name"), name));
        }

        internal static XElement Property(string name, CimType type, bool key) {
            return new XElement("property", new XAttribute("name", name), new XAttribute("type", type), new XAttribute("key", key));
        }

        internal static XElement Value(string name, object value) {
            return new XElement("value", new XAttribute("name", name), Convert.ToString(value, Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Null when the namespace lacks the class. The system class __NAMESPACE lists the child
        /// namespaces, and Win32_OperatingSystem in root\cimv2 describes the running machine.
        /// </summary>
        internal static XElement Class(XElement ns, string name) {
            if (Same(name, "__NAMESPACE")) {
                return new XElement("class", new XAttribute("name", "__NAMESPACE"), Property("Name", CimType.String, true),
                    ns.Elements("namespace").Select(child => new XElement("instance", Value("Name", (string)child.Attribute("name")))));
            }
            string path = string.Join("\\", ns.AncestorsAndSelf("namespace").Reverse().Select(e => (string)e.Attribute("name")));
            if (Same(name, "Win32_OperatingSystem") && Same(path, "root\\cimv2")) {
                return new XElement("class", new XAttribute("name", "Win32_OperatingSystem"),
                    Property("OSArchitecture", CimType.String, false), Property("Caption", CimType.String, false),
                    new XElement("instance", Value("OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"),
                        Value("Caption", Environment.OSVersion.VersionString)));
            }
            return Named(ns, "class", name);
        }

        /// <summary>
        /// The instance whose key property reads as keyValue, or null.
        /// </summary>
        internal static XElement Instance(XElement cls, string keyName, string keyValue) {
            return cls.Elements("instance").FirstOrDefault(i => {
                XElement value = Named(i, "value", keyName);
                return value != null && Same(value.Value, keyValue);
            });
        }
    }
}
