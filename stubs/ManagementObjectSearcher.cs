// Stand-in for Windows' WMI: queries of the form "select p1, p2 from Class".
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management {
    public class ObjectQuery {
        public ObjectQuery(string query) {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class EnumerationOptions {
        public bool ReturnImmediately { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// Options is stored but never read, so ReturnImmediately changes nothing in this stub.
        /// </summary>
        public EnumerationOptions Options { get; set; }

        /// <summary>
        /// The query runs when the collection is first counted or enumerated, so its errors
        /// surface there.
        /// </summary>
        public ManagementObjectCollection Get() {
            return new ManagementObjectCollection(Run);
        }

        public void Dispose() {
        }

        private List<ManagementObject> Run() {
            // Only "select list from Class" parses here; a WHERE clause or any other WQL form
            // fails as InvalidQuery, although the library runs it.
            Match match = Regex.Match(query.QueryString, @"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success) {
                throw new ManagementException(ManagementStatus.InvalidQuery);
            }
            string className = match.Groups[2].Value;
            XElement cls = Repository.Class(scope.Namespace(Repository.Load()), className);
            if (cls == null) {
                throw new ManagementException(ManagementStatus.InvalidClass);
            }
            foreach (string name in match.Groups[1].Value.Split(',').Select(n => n.Trim())) {
                if (name != "*" && Repository.Named(cls, "property", name) == null) {
                    throw new ManagementException(ManagementStatus.InvalidQuery);
                }
            }
            return cls.Elements("instance").Select(instance => {
                ManagementObject found = new ManagementObject(scope, new ManagementPath(className), null);
                found.Load(cls, instance);
                return found;
            }).ToList();
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        private readonly Func<List<ManagementObject>> run;
        private List<ManagementObject> objects;

        internal ManagementObjectCollection(Func<List<ManagementObject>> run) {
            this.run = run;
        }

        private List<ManagementObject> Objects {
            get {
                if (objects == null) {
                    objects = run();
                }
                return objects;
            }
        }

        public int Count { get { return Objects.Count; } }

        public IEnumerator GetEnumerator() {
            return Objects.GetEnumerator();
        }

        public void Dispose() {
        }
    }
}
