/*
 * Determines whether Windows is 32- or 64-bit by querying the win32_OperatingSystem class through
 * WMI. ExecuteWQL opens a scope and runs a WQL query, and GetOSArchitecture interprets the first
 * returned instance. When the OSArchitecture query is rejected as invalid, it falls back to the
 * Caption property. Any other failure yields OSUnknown.
 */
using System;
using System.Linq;
using System.Management;

namespace seltetra
{
    class GetOsArchitecture
    {

        /// <summary>
        /// Connect sits outside the try, so connection failures propagate to the caller; errors
        /// inside the try are logged and yield null. The two-minute timeout and EnablePrivileges
        /// apply to the connection.
        /// </summary>
        public static ManagementObjectCollection ExecuteWQL(string wqlQuery, ConsoleLogger Logger)
        {
            if (Logger != null)
                Logger.DebugFormat("ExecuteWQL: Query is {0}", wqlQuery);
            // Connect WMI with necessary privileges
            TimeSpan tsTimeout = new TimeSpan(0, 2, 0);
            ConnectionOptions connOptions = new ConnectionOptions();
            connOptions.EnablePrivileges = true;
            connOptions.Timeout = tsTimeout;

            // A path with no server part addresses the cimv2 namespace on the local machine.
            string path = @"\root\cimv2";
            ManagementScope mgmtScope = new ManagementScope(path, connOptions);
            mgmtScope.Connect();
            ManagementObjectCollection wmiObjectCollection = null;
            ObjectQuery objQuery;
            EnumerationOptions enumOptions;
            try
            {
                // Set-up query 
                objQuery = new ObjectQuery(wqlQuery);

                // The searcher is disposed on leaving this block, while the returned collection
                // goes to the caller, which disposes it in GetOSArchitecture's using blocks.
                using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(mgmtScope, objQuery))
                {
                    enumOptions = new EnumerationOptions();
                    // With ReturnImmediately set, Get can return before results arrive, so query
                    // errors may surface later, when the caller counts or enumerates the
                    // collection outside these catches.
                    enumOptions.ReturnImmediately = true;
                    objSearcher.Options = enumOptions;
                    wmiObjectCollection = objSearcher.Get();
                }
                return wmiObjectCollection;
            }
            catch (System.UnauthorizedAccessException e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("ExecuteWQL: UnauthorizedAccessException {0}", e);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("ExecuteWQL: COMException {0}", e);
            }
            catch (ManagementException e)
            {

                if (Logger != null)
                    Logger.ErrorFormat("ExecuteWQL: ManagementException {0}", e);
                ManagementStatus status = e.ErrorCode;
                if (Logger != null)
                    Logger.ErrorFormat("ExecuteWQL: ManagementException {0}", status);

            }
            catch (Exception e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("ExecuteWQL: Exception {0}", e);
            }
            finally
            {
                //Disconnect WMI with necessary privileges
                ManagementPath oldPath = mgmtScope.Path;
                mgmtScope.Path = new ManagementPath();
                mgmtScope.Path = oldPath;
            }
            return wmiObjectCollection;
        }

        /// <summary>
        /// The logger created here has DebugLevel 0, so ExecuteWQL's messages are not printed.
        /// Example: an OSArchitecture value of "64-bit" gives OS64bit and "32-bit" gives OS32bit.
        /// </summary>
        public static OSArchitecture GetOSArchitecture()
        {
            // Stays OSUnknown unless a query yields a non-empty value.
            OSArchitecture ret = OSArchitecture.OSUnknown;
            string wqlQuery = "select OSArchitecture from win32_OperatingSystem";
            string wqlQueryWorkaround = "select Caption from win32_OperatingSystem";
            ConsoleLogger logger = new ConsoleLogger();
            try
            {
                using (ManagementObjectCollection managementCollection = ExecuteWQL(wqlQuery, logger))
                {
                    string addressWidth = null;
                    if (managementCollection != null && managementCollection.Count > 0)
                    {

                        ManagementObject settingInstance = null;
                        // Only the first non-null instance is read.
                        foreach (ManagementObject wmi in managementCollection)
                        {
                            settingInstance = wmi;
                            if (settingInstance != null)
                                break;

                        }
                        if (settingInstance != null)
                        {
                            addressWidth = (string)settingInstance["OSArchitecture"];
                            if (!string.IsNullOrEmpty(addressWidth))
                            {
                                if (addressWidth.Contains("64"))
                                    ret = OSArchitecture.OS64bit;
                                else
                                    ret = OSArchitecture.OS32bit;
                            }
                        }
                    }
                }
            } 
            catch (ManagementException me)
            {
                // InvalidQuery is the only error that triggers the Caption fallback. Every other
                // ManagementException, and any exception from the fallback itself, gives
                // OSUnknown.
                if (me.ErrorCode == ManagementStatus.InvalidQuery)
                {
                    try
                    {
                        using (ManagementObjectCollection managementCollection = ExecuteWQL(wqlQueryWorkaround, logger))
                        {
                            string addressWidth = null;
                            if (managementCollection != null && managementCollection.Count > 0)
                            {
                                ManagementObject settingInstance = null;
                                foreach (ManagementObject wmi in managementCollection)
                                {

                                    settingInstance = wmi;
                                    if (settingInstance != null)
                                        break;

                                }
                                if (settingInstance != null)
                                {
                                    // Caption is a descriptive name, so any text containing 64
                                    // counts as 64-bit and any other non-empty caption as 32-bit.
                                    addressWidth = (string)settingInstance["Caption"];
                                    
                                    if (!string.IsNullOrEmpty(addressWidth))
                                    {
                                        if (addressWidth.Contains("64"))
                                            ret = OSArchitecture.OS64bit;
                                        else
                                            ret = OSArchitecture.OS32bit;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        ret = OSArchitecture.OSUnknown;
                    }
                }
                else
                    ret = OSArchitecture.OSUnknown;
            }
            catch
            {
                // Non-management failures, including COM or access errors thrown by Connect, also
                // end as OSUnknown rather than propagating.
                ret = OSArchitecture.OSUnknown;
            }
            return ret;
        }
    }
}
