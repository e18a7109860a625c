/*
 * Stores and reads one identifier string in WMI through two scopes that share connection options.
 * The root\cimv2 scope is for checking, creating and deleting the DravovikAsset namespace. The
 * child scope is for the DravovikAssetTag class and its single instance. TagDeviceWmi is the main
 * path: it reads the stored value, and if that differs it ensures the namespace and then the class
 * exist before writing the instance. Several public methods end by calling Disconnect, so one
 * helper can serve repeated calls.
 */
using System;
using System.Management;

namespace seltetra {
    /// <summary>
    /// Keeps one identifier as instance Id=1 of class DravovikAssetTag in namespace
    /// root\cimv2\DravovikAsset, creating the namespace and class on demand.
    /// </summary>
    public class WmiHelper {
        /// <summary>
        /// Parent namespace root\cimv2, where DravovikAsset is looked up, created and deleted as a
        /// __NAMESPACE instance.
        /// </summary>
        private ManagementScope wmiScopeNamespace;
        /// <summary>
        /// Points inside the DravovikAsset namespace, where the class and instance live, so its
        /// operations fail until that namespace exists.
        /// </summary>
        private ManagementScope wmiScopeClass;
        private ConsoleLogger Logger;

        public bool IsConnectedNamespace() {
            return wmiScopeNamespace.IsConnected;
        }
        
        public ManagementScope ScopeNamespace { get { return wmiScopeNamespace;} }

        public bool IsConnectedClass() {
            return wmiScopeClass.IsConnected;
        }

        public ManagementScope ScopeClass { get { return wmiScopeClass; } }

        /// <summary>
        /// Two-minute connection timeout (0 h, 2 min, 0 s), applied to both scopes through
        /// connOptions.
        /// </summary>
        private readonly TimeSpan TIMEOUT = new TimeSpan(0, 2, 0);
        private ConnectionOptions connOptions = new ConnectionOptions();

        public WmiHelper(ConsoleLogger cLogger) {
            // Both scopes are built from this same ConnectionOptions object, with privileges
            // enabled for their WMI calls.
            connOptions.EnablePrivileges = true;
            connOptions.Timeout = TIMEOUT;
            string scopeNamespace = "\\root\\cimv2";
            wmiScopeNamespace = new ManagementScope(scopeNamespace, connOptions);
            string scopeClass = "\\root\\cimv2\\DravovikAsset";
            wmiScopeClass = new ManagementScope(scopeClass, connOptions);
            Logger = cLogger;
        }

        /// <summary>
        /// Returns the value held in WMI after the call, not necessarily the argument. If the write
        /// fails, the re-read yields the old value, or null when no instance can be read. Only the
        /// early-return match path skips Disconnect.
        /// </summary>
        public string TagDeviceWmi(string UUID) {
            string existingUUIDValue = string.Empty;
            CheckGetDravovikAssetObject(out existingUUIDValue);

            // The match ignores case and surrounding whitespace: stored "ABC " equals argument
            // "abc", so nothing is written and the argument is returned as given.
            if (!string.IsNullOrEmpty(existingUUIDValue) && string.Equals(existingUUIDValue.Trim(), UUID.Trim(), StringComparison.OrdinalIgnoreCase)) {

                if (Logger != null) {
                    Logger.DebugFormat("UUID {0} Already exists in Wmi", UUID);
                }
                return UUID;
            } else {

                // Check in WMI if the namespace and classes exist
                if (!string.IsNullOrEmpty(UUID)) {

                    // Order matters: the class cannot be created before its namespace, nor the
                    // instance before its class. The results of the create calls are not checked
                    // here; they show up through the re-read below.
                    if (!CheckDravovikAssetNamespace()) {
                        CreateDravovikAssetNamespace();
                    }

                    if (!CheckDravovikAssetClass()) {
                        CreateDravovikAssetClass();
                    }

                    CreateDravovikAssetObject(UUID);

                } else if (string.IsNullOrEmpty(UUID) && Logger != null) {
                    Logger.ErrorFormat("Exception During TagDeviceWmi UUID value is null or empty");
                }

                // Re-reading reports what WMI actually holds; after a failed write or an empty
                // argument this is whatever was stored before.
                string QueryUUID;
                CheckGetDravovikAssetObject(out QueryUUID);
                Disconnect();
                return QueryUUID;
            }

        }

        /// <summary>
        /// Deletes the whole DravovikAsset namespace, and the class and instance inside it go with
        /// it. Returns false when the namespace cannot be fetched (for example, when absent) or
        /// when deletion throws. The success path returns before Disconnect runs.
        /// </summary>
        public bool deleteWMI() {
            bool retval = false;

            try {
                ManagementPath path = new ManagementPath("__NAMESPACE.Name='DravovikAsset'");
                ManagementObject wmiDelete = new ManagementObject(wmiScopeNamespace, path, null);
                wmiDelete.Get();
                string wmiNamespace = wmiDelete["Name"].ToString();
                if (Logger != null) {
                    Logger.DebugFormat(" 'DravovikAsset' namespace exists CheckDravovikAssetNamespace {0}", wmiNamespace);
                }
                if (!string.IsNullOrEmpty(wmiNamespace)) {

                    // Deletion uses its own 15-second timeout, separate from the two-minute
                    // connection timeout.
                    TimeSpan timeout = new TimeSpan(0, 0, 15);
                    DeleteOptions options = new DeleteOptions();
                    options.Timeout = timeout;
                    wmiDelete.Delete(options);
                    return true;
                }
            } catch (Exception ex) {
                if (Logger != null) {
                    Logger.ErrorFormat("Exception During CheckDravovikAssetNamespace {0}", ex);
                }
                retval = false;
            }
            Disconnect();
            return retval;
        }

        /// <summary>
        /// Writes without first ensuring the namespace or class, so it returns false if either is
        /// absent.
        /// </summary>
        public bool ModifyWMI(string UUID) {
            bool retval = CreateDravovikAssetObject(UUID);
            Disconnect();
            return retval;
        }
        
        /// <summary>
        /// Fetching a missing class throws, which is caught and reported as false. That outcome is
        /// normal before first setup, hence Debug rather than Error logging.
        /// </summary>
        public bool CheckDravovikAssetClass() {
            bool retval = false;
            try {
                ManagementPath path = new ManagementPath("DravovikAssetTag");
                ManagementClass assetClass = new ManagementClass(wmiScopeClass, path, null);
                assetClass.Get();

                bool found = assetClass.ClassPath.IsClass;
                if (found) {
                    if(Logger != null) {
                        Logger.DebugFormat("CheckDravovikAssetClass retruned {0}", found);
                    }
                    retval = true;
                } else {
                    retval = false;
                }
            } catch (Exception ex) {
                if (Logger != null) {
                    Logger.DebugFormat("Exception During CheckDravovikAssetClass {0}", ex);
                }
                retval = false;
                return retval;
            }
            return retval;
        }

        /// <summary>
        /// Reads the UUID property of the instance keyed Id=1. Returns true only for a non-empty
        /// value. An empty string gives false with wmivalue empty. Any exception (missing
        /// namespace, class or instance, or a null property) gives false with wmivalue null.
        /// </summary>
        public bool CheckGetDravovikAssetObject(out string wmivalue) {
            bool retval = false;
            try {
                ManagementPath path = new ManagementPath("DravovikAssetTag.Id='1'");
                ManagementObject assetTag = new ManagementObject(wmiScopeClass, path, null);
                assetTag.Get();
                wmivalue = assetTag["UUID"].ToString();

                if (!string.IsNullOrEmpty(wmivalue)){
                    retval = true;
                } else {
                    retval = false;
                }
            } catch (Exception ex) {
                if (Logger != null) {
                    Logger.ErrorFormat("Exception During CheckGetDravovikAssetObject {0}", ex);
                }
                retval = false;
                wmivalue = null;
                
                return retval;
            }
            return retval;
        }

        /// <summary>
        /// Same read as CheckGetDravovikAssetObject, but disconnects after a read that does not
        /// throw.
        /// </summary>
        public bool CheckGetDravovikAssetObjectSingle(out string wmivalue) {
            bool retval = false;
            try {
                ManagementPath path = new ManagementPath("DravovikAssetTag.Id='1'");
                ManagementObject assetTag = new ManagementObject(wmiScopeClass, path, null);
                assetTag.Get();
                wmivalue = assetTag["UUID"].ToString();

                if (!string.IsNullOrEmpty(wmivalue)) {
                    retval = true;
                } else {
                    retval = false;
                }
            } catch (Exception ex) {
                if (Logger != null) {
                    Logger.ErrorFormat("Exception During CheckGetDravovikAssetObject {0}", ex);
                }
                retval = false;
                wmivalue = null;

                return retval;
            }
            Disconnect();
            return retval;
        }

        /// <summary>
        /// Defines a new class in the class scope by naming it through __CLASS, with a UInt32 Id
        /// and a String UUID. UpdateOrCreate lets a repeat call overwrite an existing definition
        /// instead of failing.
        /// </summary>
        public bool CreateDravovikAssetClass() {
            if (Logger != null) {
                Logger.DebugFormat("Creating Asset Tag Class");
            }
            ManagementClass DravovikAsset = new ManagementClass(wmiScopeClass, null, null);
            DravovikAsset.SystemProperties["__CLASS"].Value = "DravovikAssetTag";

            try {
                DravovikAsset.Properties.Add("Id", CimType.UInt32, false);
                DravovikAsset.Properties.Add("UUID", CimType.String, false);
                // Make ID the key so we can only have it once.
                DravovikAsset.Properties["Id"].Qualifiers.Add("key", true);
                PutOptions options = new PutOptions();
                options.Type = PutType.UpdateOrCreate;
                DravovikAsset.Put(options);

                if (Logger != null) {
                    Logger.DebugFormat(" CreateDravovikAssetClass successful");
                }
                return true;
            } catch (Exception ex) {
                if (Logger != null) {
                    Logger.ErrorFormat("Exception During CreateDravovikAssetClass {0}", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// Id is always 1 and is the class key, so with UpdateOrCreate every call replaces the UUID
        /// of the one instance rather than adding another. Returns false if the class cannot be
        /// loaded or Put throws.
        /// </summary>
        public bool CreateDravovikAssetObject(string UUID) {
            ManagementPath path = new ManagementPath("DravovikAssetTag");
            ManagementClass DravovikAsset = new ManagementClass(wmiScopeClass, path, null);

            try {
                ManagementObject assetTag = DravovikAsset.CreateInstance();
                assetTag["Id"] = 1;
                assetTag["UUID"] = UUID;

                PutOptions options = new PutOptions();
                options.Type = PutType.UpdateOrCreate;
                assetTag.Put(options);
                return true;
            } catch (Exception ex) {
                if (Logger != null) {
                    Logger.ErrorFormat("Exception During CreateDravovikAssetObject {0}", ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Presence is tested by fetching the __NAMESPACE instance named DravovikAsset under
        /// root\cimv2. Get throws when it is absent, giving false.
        /// </summary>
        public bool CheckDravovikAssetNamespace() {
            bool retval = false;
            try {
                ManagementPath path = new ManagementPath("__NAMESPACE.Name='DravovikAsset'");
                ManagementObject wmiNamespace = new ManagementObject(wmiScopeNamespace, path, null);
                wmiNamespace.Get();
                string wmiName = wmiNamespace["Name"].ToString();
                if (Logger != null) {
                    Logger.DebugFormat(" 'DravovikAsset' namespace exists CheckDravovikAssetNamespace {0}", wmiName);
                }
                retval = true;

            } catch (Exception ex) {
                if (Logger != null) {
                    Logger.DebugFormat("Exception During CheckDravovikAssetNamespace {0}", ex);
                }
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// A __NAMESPACE instance named DravovikAsset under root\cimv2 creates the namespace
        /// root\cimv2\DravovikAsset that the class scope points at. Errors return false without
        /// logging.
        /// </summary>
        public bool CreateDravovikAssetNamespace() {
            try {
                ManagementPath path = new ManagementPath("__NAMESPACE");
                ManagementClass namespaceClass = new ManagementClass(wmiScopeNamespace, path, null);
                ManagementObject newNS = namespaceClass.CreateInstance();
                newNS["Name"] = "DravovikAsset";
                PutOptions options = new PutOptions();
                options.Type = PutType.UpdateOrCreate;
                newNS.Put(options);
            } catch (Exception) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exceptions are swallowed here because an exception escaping a finalizer terminates the
        /// process.
        /// </summary>
        ~WmiHelper() {
            try {
                Disconnect();
            } catch (Exception) {

            }
        }

        /// <summary>
        /// Connects the class scope explicitly. Returns true if it is already connected or the
        /// connect succeeds, and false if the connect throws. The read and write methods here do
        /// not call it.
        /// </summary>
        public bool ConnectClass() {
            bool retval = false;
            if (!IsConnectedClass()) {
                try {
                    wmiScopeClass.Connect();
                    retval = IsConnectedClass();
                } catch {

                }
            } else {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Same pattern for the root\cimv2 scope.
        /// </summary>
        public bool ConnectNameSpace() {
            bool retval = false;
            if (!IsConnectedNamespace()) {
                try {
                    wmiScopeNamespace.Connect();
                    retval = IsConnectedNamespace();
                } catch {

                }
            } else {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Reassigns each scope's Path to an empty path and then back to its previous value, so the
        /// path ends unchanged. Changing Path makes the scope drop its current connection, and the
        /// next operation reconnects.
        /// </summary>
        public void Disconnect() {
            if (wmiScopeClass != null) {
                ManagementPath currentPath = wmiScopeClass.Path;
                wmiScopeClass.Path = new ManagementPath();
                wmiScopeClass.Path = currentPath;
            }

            if (wmiScopeNamespace != null) {
                ManagementPath currentPath = wmiScopeNamespace.Path;
                wmiScopeNamespace.Path = new ManagementPath();
                wmiScopeNamespace.Path = currentPath;
            }
        }

    }
}
