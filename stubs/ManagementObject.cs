// Stand-in for Windows' WMI: classes, instances and their properties.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management {
    public class QualifierDataCollection {
        private readonly Dictionary<string, object> qualifiers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void Add(string qualifierName, object qualifierValue) {
            qualifiers[qualifierName] = qualifierValue;
        }

        internal bool IsSet(string qualifierName) {
            return qualifiers.ContainsKey(qualifierName) && Equals(qualifiers[qualifierName], true);
        }
    }

    public class PropertyData {
        private readonly QualifierDataCollection qualifiers = new QualifierDataCollection();

        internal PropertyData(string name, CimType type) {
            Name = name;
            Type = type;
        }

        internal string Name { get; private set; }

        internal CimType Type { get; private set; }

        public object Value { get; set; }

        public QualifierDataCollection Qualifiers { get { return qualifiers; } }
    }

    public class PropertyDataCollection : IEnumerable {
        private readonly List<PropertyData> properties = new List<PropertyData>();

        /// <summary>
        /// isArray is ignored and every property is added as a scalar, whereas the library makes an
        /// array property when it is true.
        /// </summary>
        public void Add(string propertyName, CimType propertyType, bool isArray) {
            properties.Add(new PropertyData(propertyName, propertyType));
        }

        /// <summary>
        /// Throws NotFound for a name the object lacks.
        /// </summary>
        public PropertyData this[string propertyName] {
            get {
                PropertyData property = properties.FirstOrDefault(p => Repository.Same(p.Name, propertyName));
                if (property == null) {
                    throw new ManagementException(ManagementStatus.NotFound);
                }
                return property;
            }
        }

        public IEnumerator GetEnumerator() {
            return properties.GetEnumerator();
        }
    }

    public class ObjectGetOptions {
    }

    /// <summary>
    /// An instance, or through ManagementClass a class; the path tells which one Get loads.
    /// </summary>
    public class ManagementObject {
        private readonly ManagementScope scope;
        private readonly ManagementPath path;
        private PropertyDataCollection properties = new PropertyDataCollection();
        private readonly PropertyDataCollection systemProperties = new PropertyDataCollection();

        /// <summary>
        /// options is not kept, so nothing it sets takes effect here.
        /// </summary>
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) {
            this.scope = scope;
            this.path = path ?? new ManagementPath();
            systemProperties.Add("__CLASS", CimType.String, false);
            systemProperties["__CLASS"].Value = this.path.ClassName;
        }

        internal ManagementScope Scope { get { return scope; } }

        private string ClassName { get { return (string)systemProperties["__CLASS"].Value; } }

        private bool IsNamespace { get { return Repository.Same(ClassName, "__NAMESPACE"); } }

        public PropertyDataCollection Properties { get { return properties; } }

        public PropertyDataCollection SystemProperties { get { return systemProperties; } }

        public ManagementPath ClassPath { get { return new ManagementPath(ClassName); } }

        public object this[string propertyName] {
            get { return properties[propertyName].Value; }
            set { properties[propertyName].Value = value; }
        }

        /// <summary>
        /// Loads the class's properties, and for an instance path their values too.
        /// </summary>
        public void Get() {
            XElement cls = StoredClass(scope.Namespace(Repository.Load()));
            Load(cls, path.IsInstance ? StoredInstance(cls) : null);
        }

        /// <summary>
        /// A class stores its definition and keeps its instances; an instance replaces the one with
        /// the same key; a new __NAMESPACE instance creates the namespace.
        /// </summary>
        public ManagementPath Put(PutOptions options) {
            // options is ignored, so every put acts as create-or-replace whatever PutType is
            // given, unlike the library.
            XElement repository = Repository.Load();
            XElement ns = scope.Namespace(repository);
            if (this is ManagementClass) {
                XElement stored = Repository.Named(ns, "class", ClassName);
                if (stored == null) {
                    stored = new XElement("class", new XAttribute("name", ClassName));
                    ns.Add(stored);
                }
                stored.Elements("property").Remove();
                foreach (PropertyData p in properties) {
                    stored.Add(Repository.Property(p.Name, p.Type, p.Qualifiers.IsSet("key")));
                }
                Repository.Save(repository);
                return ClassPath;
            }
            XElement cls = StoredClass(ns);
            PropertyData key = properties.Cast<PropertyData>().First(p => p.Qualifiers.IsSet("key"));
            string keyValue = Convert.ToString(key.Value, Globalization.CultureInfo.InvariantCulture);
            XElement existing = Repository.Instance(cls, key.Name, keyValue);
            if (IsNamespace) {
                if (existing == null) {
                    ns.Add(new XElement("namespace", new XAttribute("name", keyValue)));
                }
            } else {
                if (existing != null) {
                    existing.Remove();
                }
                cls.Add(new XElement("instance", properties.Cast<PropertyData>().Where(p => p.Value != null).Select(p => Repository.Value(p.Name, p.Value))));
            }
            Repository.Save(repository);
            return new ManagementPath(ClassName + "." + key.Name + "='" + keyValue + "'");
        }

        /// <summary>
        /// Deleting a __NAMESPACE instance removes the namespace with everything in it.
        /// </summary>
        public void Delete(DeleteOptions options) {
            // options is ignored, so a Timeout set on it has no effect.
            XElement repository = Repository.Load();
            XElement ns = scope.Namespace(repository);
            XElement instance = StoredInstance(StoredClass(ns));
            if (IsNamespace) {
                instance = Repository.Named(ns, "namespace", path.KeyValue);
            }
            instance.Remove();
            Repository.Save(repository);
        }

        internal void Load(XElement cls, XElement instance) {
            properties = new PropertyDataCollection();
            foreach (XElement definition in cls.Elements("property")) {
                string name = (string)definition.Attribute("name");
                CimType type = (CimType)Enum.Parse(typeof(CimType), (string)definition.Attribute("type"));
                properties.Add(name, type, false);
                if ((bool)definition.Attribute("key")) {
                    properties[name].Qualifiers.Add("key", true);
                }
                XElement value = instance == null ? null : Repository.Named(instance, "value", name);
                if (value != null) {
                    // Only UInt32 values are converted and every other type comes back as a
                    // string, whereas the library returns the .NET value for each CIM type.
                    properties[name].Value = type == CimType.UInt32 ? (object)uint.Parse(value.Value) : value.Value;
                }
            }
        }

        private XElement StoredClass(XElement ns) {
            XElement cls = Repository.Class(ns, ClassName);
            if (cls == null) {
                throw new ManagementException(ManagementStatus.NotFound);
            }
            return cls;
        }

        private XElement StoredInstance(XElement cls) {
            XElement instance = Repository.Instance(cls, path.KeyName, path.KeyValue);
            if (instance == null) {
                throw new ManagementException(ManagementStatus.NotFound);
            }
            return instance;
        }
    }

    public class ManagementClass : ManagementObject {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options) {
        }

        /// <summary>
        /// A new instance with the stored class's properties, all unset.
        /// </summary>
        public ManagementObject CreateInstance() {
            ManagementObject instance = new ManagementObject(Scope, ClassPath, null);
            instance.Get();
            return instance;
        }
    }
}
