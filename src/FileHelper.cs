/*
 * Keeps a small XML asset file, holding one device tag, inside an agent's installation folder. The
 * constructor detects OS bitness through GetOsArchitecture and resolves folderName from registry
 * WorkingDir values, keeping the hard-coded default when none is found. TagDeviceFile is the main
 * entry: it reads the tag with ReadXMLTag, then either returns the match, rewrites the tag through
 * setXMLUUIDValue, or builds a fresh file with CreateXMLFile, and finally reads back what was
 * stored. Every file path is folderName followed by fileName, and most failures are logged and
 * swallowed, surfacing as false or empty returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace seltetra
{
    public class FileHelper
    {
        #region Constructor
        XmlWriter writer;
        XmlWriterSettings writerSettings;
        /// <summary>
        /// Starts with a backslash, so concatenating it onto folderName supplies the separator; a
        /// folderName that already ends in a separator yields a doubled one.
        /// </summary>
        public string fileName = "\\DravovikAsset.xml";
        public string folderName = @"C:\Program Files (x86)\N-able Technologies";
        public string fullpath = string.Empty;
        public bool is64OS;
        /// <summary>
        /// GetInstallationFolder tries agent keys before probe keys, and for each the Wow6432Node
        /// path before the plain one, reading the WorkingDir value from each.
        /// </summary>
        private static readonly string subkeyAgent32 = @"SOFTWARE\Wow6432Node\Branovik Technologies\Windows Agent";
        private static readonly string subkeyProbe32 = @"SOFTWARE\Wow6432Node\Branovik Technologies\Windows Software Probe";
        private static readonly string subkeyAgent64 = @"SOFTWARE\Branovik Technologies\Windows Agent";
        private static readonly string subkeyProbe64 = @"SOFTWARE\Branovik Technologies\Windows Software Probe";
        private static readonly string subkeyValueName = @"WorkingDir";
        /// <summary>
        /// May be null; every use is guarded, so a FileHelper built without a logger runs silently.
        /// </summary>
        private ConsoleLogger Logger;


        public FileHelper(ConsoleLogger cLogger)
        {
            Logger = cLogger;
            string instalFolderName = string.Empty;
            OSArchitecture Ostype = GetOsArchitecture.GetOSArchitecture();
            if (Logger != null)
                Logger.DebugFormat("GetOSArchitecture [{0}]", Ostype);
            // OSUnknown, returned when WMI detection fails, counts as not 64-bit.
            is64OS = (Ostype == OSArchitecture.OS64bit);

            // Must run after Logger is assigned, since the registry lookups log through it; an
            // empty result leaves the default folderName in place.
            GetInstallationFolder(out instalFolderName);
            if (!string.IsNullOrEmpty(instalFolderName))
            {
                if (Logger != null)
                    Logger.DebugFormat("instalFolderName [{0}]", instalFolderName);
                
                folderName = instalFolderName;
            }
            else
            {
                // we couldn't find the install folder, so use the default one
                if (Logger != null)
                    Logger.ErrorFormat("Couldn't Find Branovik Folder location from registry setting to Default");

                    
                if (Logger != null)
                    Logger.ErrorFormat("Asset File Might need to be deleted manually ");
            }
            if (Logger != null)
                Logger.DebugFormat("folderName [{0}]", folderName);

        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Tries the four keys with ReadRegKey, then repeats the sequence with ReadRegKey64 against
        /// HKEY_LOCAL_MACHINE, stopping at the first non-empty value. Each read is wrapped so an
        /// exception moves on to the next candidate; installfolder ends empty only when all eight
        /// reads fail or return nothing.
        /// </summary>
        public void GetInstallationFolder(out string installfolder)
        {
            installfolder = string.Empty;

            try
            {
                
                // The inner try lets a failure on the Wow6432Node key still fall through to the
                // plain key; a failure there is caught by the outer try.
                try
                {
                    installfolder = RegistryUtil.ReadRegKey(subkeyAgent32, subkeyValueName); 
                    if(Logger!=null)
                        Logger.DebugFormat("GetInstallationFolder installfolder value subkeyAgent32 {0}", installfolder);
                }
                catch { }
                if (string.IsNullOrEmpty(installfolder))
                {

                    installfolder = RegistryUtil.ReadRegKey(subkeyAgent64, subkeyValueName);
                    if (Logger != null)
                        Logger.DebugFormat("GetInstallationFolder installfolder value subkeyAgent64 {0}", installfolder);
                }
            }
            catch { }

            try
            {
                if (string.IsNullOrEmpty(installfolder))
                {
                    try
                    {
                        installfolder = RegistryUtil.ReadRegKey(subkeyProbe32, subkeyValueName);
                        if (Logger != null)
                            Logger.DebugFormat("GetInstallationFolder installfolder value subkeyProbe32 {0}", installfolder);
                    }
                    catch { }
                    if (string.IsNullOrEmpty(installfolder))
                    {
                        installfolder = RegistryUtil.ReadRegKey(subkeyProbe64, subkeyValueName);
                        if (Logger != null)
                            Logger.DebugFormat("GetInstallationFolder installfolder value subkeyProbe64 {0}", installfolder);
                    }
                }
            }
            catch { }

            // Second pass over the same four keys, this time through ReadRegKey64.
            if (string.IsNullOrEmpty(installfolder))
            {
                try
                {
                    if (Logger != null)
                        Logger.DebugFormat("ReadRegKey64 Starts");

                    try
                    {
                        installfolder = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, subkeyAgent32, subkeyValueName);
                        if (Logger != null)
                            Logger.DebugFormat("GetInstallationFolder installfolder value agent32 {0}", installfolder);
                    }
                    catch { }
                    if (string.IsNullOrEmpty(installfolder))
                    {
                        installfolder = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, subkeyAgent64, subkeyValueName);
                        if (Logger != null)
                            Logger.DebugFormat("GetInstallationFolder installfolder value subkeyAgent64 {0}", installfolder);
                    }
                }
                catch { }
                try
                {
                    if (string.IsNullOrEmpty(installfolder))
                    {
                        try
                        {
                            installfolder = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, subkeyProbe32, subkeyValueName);
                            if (Logger != null)
                                Logger.DebugFormat("GetInstallationFolder installfolder value subkeyProbe32 {0}", installfolder);
                        }
                        catch { }
                        if (string.IsNullOrEmpty(installfolder))
                        {
                            installfolder = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, subkeyProbe64, subkeyValueName);
                            if (Logger != null)
                                Logger.DebugFormat("GetInstallationFolder installfolder value subkeyProbe64 {0}", installfolder);
                        }
                    }
                }
                catch { }

            }
            // if the path returned is C:\Program Files (x86)\N-able Technologies\Windows Agent\bin
            // then we need to remove bin and Windows Agent as well
            if (!string.IsNullOrEmpty(installfolder))
            {
                // Climbs two levels from WorkingDir. Example: C:\X\Windows Agent\bin\ is trimmed
                // to C:\X\Windows Agent\bin, whose parent is C:\X\Windows Agent, whose parent C:\X
                // becomes the result. If either step yields null, the value read from the registry
                // is kept.
                DirectoryInfo WindowsAgentDir = GetParent(installfolder);
                if (WindowsAgentDir != null)
                    WindowsAgentDir = GetParent(WindowsAgentDir.FullName);

                if (WindowsAgentDir != null)
                    installfolder = WindowsAgentDir.FullName;

            }
        }
        
        /// <summary>
        /// Drops a single trailing \ or / before calling Directory.GetParent, which would otherwise
        /// treat the trailing separator as an empty last segment and return the folder itself.
        /// Returns null when the path is rejected or has no parent; argument errors are logged, and
        /// other exceptions propagate.
        /// </summary>
        public DirectoryInfo GetParent(string path)
        {
            DirectoryInfo parent = null;
            try
            {
                if (Logger != null)
                    Logger.DebugFormat("Get Parent path is" + path);
                string backslash = @"\";
                string slash = @"/";

                if (path.EndsWith(backslash) || path.EndsWith(slash))


                {
                    path = path.Substring(0, path.Length - 1);
                    if (Logger != null)
                        Logger.DebugFormat("Removed Last slash from path" + path);
                }


                parent = Directory.GetParent(path);
                if (Logger != null)
                    Logger.DebugFormat(parent.FullName);
            }
            catch (ArgumentNullException)
            {
                if (Logger != null)
                    Logger.ErrorFormat("Path is a null reference.");
            }
            catch (ArgumentException)
            {
                if (Logger != null)
                    Logger.ErrorFormat("Path is an empty string, contains only white spaces, or contains invalid characters.");
            }

            return parent;
        }

        /// <summary>
        /// A null or empty argument deletes the asset file itself. Returns true unless File.Delete
        /// throws, so a file that does not exist also reports success.
        /// </summary>
        public bool Delete(string s)
        {
            bool ret = false;
            try
            {
                if (string.IsNullOrEmpty(s))
                {
                    File.Delete(folderName + fileName);
                }
                else
                {
                    File.Delete(s);
                }
                ret = true;
            }
            catch (Exception e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("Exception During Delete from file {0}", e);
            }
            return ret;
        }

        /// <summary>
        /// Checks folderName plus fileName as currently set, so the constructor's folder resolution
        /// must already have happened.
        /// </summary>
        public bool CheckFileExists()
        {
            string fullPath = folderName + fileName;

            if (Logger != null)
                Logger.DebugFormat("check XML file exist Fullpath Path is {0}", fullPath);

            return File.Exists(fullPath);
        }

        /// <summary>
        /// Returns the given UUID untouched when the stored tag already matches it, comparing
        /// case-insensitively after trimming both. Otherwise it rewrites or creates the file and
        /// returns whatever ReadXMLTag then finds. That value is empty if writing or reading
        /// failed, so callers can compare the result with UUID to detect failure.
        /// </summary>
        public string TagDeviceFile(string UUID)
        {
            string result = string.Empty;
            if (CheckFileExists())
            {
                ReadXMLTag(out result);
                if ( !string.IsNullOrEmpty(result)&& string.Equals( result.Trim(), UUID.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    if (Logger != null)
                        Logger.DebugFormat("UUID {0} Already exists in Wmi", UUID);
                    return UUID;
                }
                else
                {
                    // Overwrites every DravovikAssetTag element anywhere in the document, not just
                    // one under the root.
                    setXMLUUIDValue(UUID);
                }
            }
            else
            {
                CreateXMLFile(UUID);
            }
            result = string.Empty;
            ReadXMLTag(out result);
            return result;
        }
        /// <summary>
        /// Returns true once the document loads and saves, even if no tag element was found to
        /// change. The stored value is trimmed here, unlike in CreateXMLFile.
        /// </summary>
        public bool setXMLUUIDValue(string UUID)
        {

            bool isXMLDocLoadedSuccessfully = false;
            string filePath = folderName + fileName;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.Load(filePath);
                foreach (XmlNode node in xmldoc.SelectNodes("//DravovikAssetTag"))
                {
                    node.InnerText = UUID.Trim();
                }
                xmldoc.Save( filePath);
                isXMLDocLoadedSuccessfully = true;
            }
            catch (Exception e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("Exception During setXMLUUIDValue from file {0}", e);
            }
            return isXMLDocLoadedSuccessfully;
        }
        /// <summary>
        /// Creates the folder if needed, then writes a UTF-8 document whose DravovikAsset root
        /// holds one DravovikAssetTag element containing UUID; XmlWriter.Create replaces any
        /// existing file at that path. Errors are only logged, so TagDeviceFile's read-back is what
        /// reveals a failure.
        /// </summary>
        public void CreateXMLFile(string UUID)
        {
            try
            {
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }
                // This local hides the fullpath field, which stays empty.
                string fullpath = folderName + fileName;
                if (Logger != null)
                    Logger.DebugFormat("Creating new XML under Fullpath Path is {0}", fullpath);

                XmlWriterSettings writerSettings = new XmlWriterSettings();

                writerSettings.Encoding = Encoding.UTF8;

                using (XmlWriter writer = XmlWriter.Create(fullpath, writerSettings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("DravovikAsset");
                    writer.WriteElementString("DravovikAssetTag", UUID);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("Exception During CreateXMLFile from file {0}", e);
            }
        }

        /// <summary>
        /// Selects only a root element named DravovikAsset, so the loop runs at most once; the
        /// indexer returns its first DravovikAssetTag child, whose text is kept. A missing or
        /// unparsable file leaves fileValue empty.
        /// </summary>
        public void ReadXMLTag(out string fileValue)
        {
            string fullPath = folderName + fileName;
            fileValue = string.Empty;
            if (Logger != null)
                Logger.DebugFormat("Fullpath is {0}", fullPath);
            try
            {
                XmlDocument doc = new XmlDocument();

                doc.Load(fullPath);

                XmlNodeList nodeList = doc.SelectNodes("/DravovikAsset");

                foreach (XmlNode node in nodeList)
                {
                    // Throws NullReferenceException when the root lacks a DravovikAssetTag child,
                    // which the catch turns into an empty result.
                    fileValue = node["DravovikAssetTag"].InnerText;

                    if (Logger != null)
                        Logger.DebugFormat("file DravovikAssetTag: {0}", fileValue);

                }
            }
            catch (Exception e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("Exception During ReadXMLTag from file {0}", e);
            }
        }

        #endregion
    }
}
