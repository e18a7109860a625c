// Stand-in for Windows' WMI: scopes and paths.
using System.Xml.Linq;

namespace System.Management {
    public class ConnectionOptions {
        public bool EnablePrivileges { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    /// <summary>
    /// Holds a namespace path such as \root\cimv2, or an object path: Class or Class.Key='value'.
    /// </summary>
    public class ManagementPath {
        private readonly string path;

        public ManagementPath() : this(string.Empty) {
        }

        public ManagementPath(string path) {
            this.path = path ?? string.Empty;
        }

        internal string Path { get { return path; } }

        internal string ClassName { get { return path.Split('.')[0]; } }

        internal string KeyName { get { return KeyPart.Split('=')[0]; } }

        internal string KeyValue { get { return KeyPart.Substring(KeyName.Length + 1).Trim('\'', '"'); } }

        private string KeyPart { get { return path.Substring(path.IndexOf('.') + 1); } }

        public bool IsInstance { get { return path.Contains("="); } }

        public bool IsClass { get { return path.Length > 0 && !IsInstance && !path.Contains("\\"); } }
    }

    public class ManagementScope {
        private ManagementPath path;
        private bool isConnected;

        public ManagementScope(string path, ConnectionOptions options) {
            this.path = new ManagementPath(path);
        }

        /// <summary>
        /// Setting the path drops the connection.
        /// </summary>
        public ManagementPath Path {
            get { return path; }
            set {
                path = value;
                isConnected = false;
            }
        }

        public bool IsConnected { get { return isConnected; } }

        public void Connect() {
            Namespace(Repository.Load());
        }

        /// <summary>
        /// Connects on demand: finds the scope's namespace in the repository, or throws
        /// InvalidNamespace.
        /// </summary>
        internal XElement Namespace(XElement repository) {
            XElement ns = repository;
            foreach (string name in path.Path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
                ns = Repository.Named(ns, "namespace", name);
                if (ns == null) {
                    throw new ManagementException(ManagementStatus.InvalidNamespace);
                }
            }
            isConnected = true;
            return ns;
        }
    }
}
