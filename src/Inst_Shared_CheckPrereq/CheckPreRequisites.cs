/*
 * Decides whether the machine is missing setup prerequisites by reading registry values and, for
 * one client library, a DLL's file version, then comparing what it finds with the minimum versions
 * held in the constants. IsMissing is the entry point: it clears the caller's string and passes it
 * to CheckMinPreReq, which appends the description of each missing minimum prerequisite, currently
 * only the full .NET Framework 4 package. The other private checks follow one pattern: read a
 * value or a list of subkey names, parse it as System.Version, and pass when it is greater than or
 * equal to the minimum. The class keeps no state, so the checks can run in any order.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Pelrenor.Setup
{
    public sealed class CheckPreRequisites
    {
        #region Constants

        /// <summary>
        /// Minimum versions, each parsed with System.Version and compared with CompareTo; a found
        /// version passes when the result is zero or more.
        /// </summary>
        private const string OCI_VER = "11.2.0";
        private const string ODPNET_VER = "4.112.2.0";

        private const string IIS_VER = "7.0";
        private const string ASPNET_VER = "4.0.30319.0";
        private const string SQL_VER = "10.00";
        private const string SQL_CLR_TYPES_VER = "10.50";
        private const string IE_VER = "7.0";
        private const string MSMQ_VER = "5.0";

        /// <summary>
        /// Human-readable names that are appended to the missing-prerequisite text, one per line.
        /// </summary>
        private const string DOTNET_DESC = ".NET Framework 4.0 Full Package";
        private const string OCI_DESC = "Oracle 11g Instant Client 11.2.0.2";
        private const string ODPNET_DESC = "ODP.NET 4.112.2.0";
        
        private const string ASPNET_DESC = "ASP.NET 4.0";
        private const string IIS_DESC = "Internet Information Services 7.0";
        private const string WEBDEPLOY_DESC = "Microsoft Web Deploy 2.0";
        private const string SQL_DESC = "Microsoft SQL Server 2008 R2 Express";
        private const string SQL_CLR_TYPES_DESC = "Microsoft SQL Server 2008 System CLR Types";
        private const string IE_DESC = "Internet Explorer 7.0";
        private const string MSMQ_DESC = "Microsoft Message Queuing 5.0";
        
        #endregion

        #region Public methods
        /// <summary>
        /// Returns true when at least one minimum prerequisite is absent and fills MissingPreReq
        /// with its description; otherwise returns false and leaves MissingPreReq empty.
        /// </summary>
        public static bool IsMissing(ref string MissingPreReq)
        {
            bool result = false;
            // The ref argument is reset first, so any text the caller passed in is discarded
            // rather than appended to.
            MissingPreReq = String.Empty;
            CheckMinPreReq(ref MissingPreReq);
            // An empty string after the check means nothing is missing. When .NET is absent, the
            // string becomes NL NL DOTNET_DESC, and the two lines below add NL NL, so the caller
            // can show a block of text padded with blank lines.
            if (!String.IsNullOrEmpty(MissingPreReq))
            {
                result = true;
                MissingPreReq += Environment.NewLine;
                MissingPreReq += Environment.NewLine;
            }
            return result;

        }

        #endregion

        #region Private methods

        /// <summary>
        /// Appends to the ref string rather than assigning it, so it relies on IsMissing having
        /// cleared it first.
        /// </summary>
        private static void CheckMinPreReq(ref string MissingPreReq)
        {
            bool isMinPreReqMissing = false;
            string missingMinPreReqDesc = String.Empty;
            // The flag and the description are set together, so both parts of the later condition
            // become true at the same moment. Each entry is prefixed with a newline, which puts
            // every missing item on its own line.
            if (! IsDotNetInstalled())
            {
                isMinPreReqMissing = true;
                missingMinPreReqDesc += Environment.NewLine + DOTNET_DESC;
            }
            
            if (isMinPreReqMissing && !String.IsNullOrEmpty(missingMinPreReqDesc))
            {
                MissingPreReq+=Environment.NewLine + missingMinPreReqDesc;
            }
        }

        #region .net methods

        /// <summary>
        /// Returns true only when the v4 Full setup key has an Install value equal to 1. A missing
        /// key or value, or any other number, gives false.
        /// </summary>
        private static bool IsDotNetInstalled()
        {
            // Init
            int installValue = 0;
            bool result = false;

            string keyName = @"HKEY_LOCAL_MACHINE\Software\Microsoft\NET Framework Setup\NDP\v4\Full";
            string valueName = "Install";

            // Read the registery value for .Net 
            object valObj = Microsoft.Win32.Registry.GetValue(keyName, valueName, null);
            if (valObj != null)
            {
                // Convert.ToInt32 accepts the boxed DWORD that the registry returns, so a stored 1
                // compares equal to the literal below.
                installValue = Convert.ToInt32(valObj);
                if (1 == installValue)
                {
                    result = true;
                }
            }

            return result;
        }

        #endregion

        #region IE methods
        /// <summary>
        /// Passes when the stored Version string parses to at least IE_VER. For example,
        /// "9.11.9600.0" against "7.0" compares 9 &gt; 7 on the major part and returns true.
        /// </summary>
        private static bool IsIEInstalled()
        {
            // Init
            bool result = false;
            string strValue=string.Empty;

            string keyName = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer";
            string valueName = "Version";

            // Read the registery value for IE 
            object valObj = Microsoft.Win32.Registry.GetValue(keyName, valueName, null);
            if (valObj != null)
            {
                strValue = valObj.ToString();
                Version version1 = new Version(strValue);
                Version version2 = new Version(IE_VER);
                int VersionComparer = version1.CompareTo(version2);

                if (VersionComparer >= 0)
                {
                    result = true;
                }

            }

            return result;
        }

        #endregion

        #region MSMQ methods
        /// <summary>
        /// Reads the CurrentBuild string under the MSMQ Parameters key and passes when it parses to
        /// at least MSMQ_VER. For example, "6.1.7601" is greater than "5.0".
        /// </summary>
        private static bool IsMSMQInstalled()
        {
            // Init
            bool result = false;
            string strValue = string.Empty;

            string keyName = @"HKEY_LOCAL_MACHINE\Software\Microsoft\MSMQ\Parameters";
            string valueName = "CurrentBuild";

            // Read the registery value for MSMQ
            object valObj = Microsoft.Win32.Registry.GetValue(keyName, valueName, null);
            if (valObj != null)
            {
                strValue = valObj.ToString();
                Version version1 = new Version(strValue);
                Version version2 = new Version(MSMQ_VER);

                if (version1.CompareTo(version2) >= 0)
                {
                    result = true;
                }

            }

            return result;
        }

        #endregion

        #region ASP.NET/IIS methods
        /// <summary>
        /// The version is stored as two separate DWORD values. Both must exist before a Version is
        /// built from them, because one without the other gives no comparable pair.
        /// </summary>
        private static bool IsIISInstalled()
        {
            // Init
            bool result = false;
            string strValue = string.Empty;

            string keyName = @"HKEY_LOCAL_MACHINE\Software\Microsoft\InetStp";
            string valueName = "MajorVersion";
            string valueName1 = "MinorVersion";

            // Read the registery value for IIS
            object majVerObj = Microsoft.Win32.Registry.GetValue(keyName, valueName, null);
            object minVerObj = Microsoft.Win32.Registry.GetValue(keyName, valueName1, null);

            if (majVerObj != null && minVerObj != null)
            {
                // Both sides have only major and minor parts, so the comparison is a plain
                // two-part one. For example, MajorVersion 7 and MinorVersion 5 give 7.5, which is
                // greater than 7.0 and passes.
                Version version1 = new Version(Convert.ToInt32(majVerObj), Convert.ToInt32(minVerObj));
                Version version2 = new Version(IIS_VER);
                int VersionComparer = version1.CompareTo(version2);

                if (VersionComparer >= 0)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Each subkey of the ASP.NET root is named after a registered version. The method stops at
        /// the first one that reaches ASPNET_VER. For example, "2.0.50727.0" fails, while
        /// "4.0.30319.0" compares equal and passes.
        /// </summary>
        private static bool IsASPNETInstalled()
        {
            // Init
            bool result = false;
            string[] subKeyNames;

            string keyName = @"Software\Microsoft\ASP.NET";

            // OpenSubKey returns null when the key is absent, which leaves the result false
            // without looking at any subkeys.
            RegistryKey aspRootKey = Registry.LocalMachine.OpenSubKey(keyName);

            if (aspRootKey != null)
            {
                subKeyNames = aspRootKey.GetSubKeyNames();

                Version minVersion = new Version(ASPNET_VER);
                Version subKeyVersion;
                int VersionComparer;

                foreach(string strSubKeyName in subKeyNames)
                {
                    if (!String.IsNullOrEmpty(strSubKeyName))
                    {
                        subKeyVersion = new Version(strSubKeyName);
                        VersionComparer = subKeyVersion.CompareTo(minVersion);

                        if (VersionComparer >= 0)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }

            return result;
        }
        #endregion

        #region SQL Methods
        /// <summary>
        /// Checks the SQLEXPRESS instance first, then falls back to other instances only if that
        /// check did not pass. Every instance is compared with the same SQL_VER minimum, through
        /// IsNamedSQLInstance in the fallback paths.
        /// </summary>
        private static bool IsSQLInstalled()
        {
            // Init
            bool result = false;
            string strValue = string.Empty;

            string keyName = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Microsoft SQL Server\SQLEXPRESS\MSSQLServer\CurrentVersion";
            string valueName = "CurrentVersion";
            
            // Read the registery value for SQL - default instance

            object valObj = Microsoft.Win32.Registry.GetValue(keyName, valueName, null);
            if (valObj != null)
            {
                strValue = valObj.ToString();
                // A version such as "10.50.1600.1" parses with major 10 and minor 50, which is
                // greater than 10.0 from SQL_VER, so it passes.
                Version version1 = new Version(strValue);
                Version version2 = new Version(SQL_VER);

                if (version1.CompareTo(version2) >= 0)
                {
                    result = true;
                }
            }

            // The fallback runs when the SQLEXPRESS value is absent or older than the minimum.
            if (!result)
            {
                string keyPath = @"Software\Microsoft\Microsoft SQL Server";
                string namedKeyPath = @"Software\Microsoft\Microsoft SQL Server\Instance names\SQL";
                // The full HKEY_LOCAL_MACHINE path is needed because Registry.GetValue, used
                // inside IsNamedSQLInstance, takes a root-qualified key name, unlike OpenSubKey on
                // Registry.LocalMachine.
                string mainKeyPath = @"HKEY_LOCAL_MACHINE\" + keyPath;
                
                // Read the registery value for SQL - named instance

                RegistryKey namedInstancesRootKey = Registry.LocalMachine.OpenSubKey(namedKeyPath);
                string[] valueNames;
                string strNamedInstanceValue;
                RegistryKey mssqlRootKey;
                string[] subKeyNames;

                if (namedInstancesRootKey != null)
                {
                    // Under the instance-names key, each value name is an instance and its data is
                    // the folder name of that instance's own key. The data, not the name, is
                    // therefore what goes into the path.
                    valueNames = namedInstancesRootKey.GetValueNames();

                    foreach (string strValueName in valueNames)
                    {
                        if (!String.IsNullOrEmpty(strValueName))
                        {
                            strNamedInstanceValue = namedInstancesRootKey.GetValue(strValueName).ToString();

                            if (!String.IsNullOrEmpty(strNamedInstanceValue))
                            {
                                // For data "INST1" the probed key becomes
                                // HKEY_LOCAL_MACHINE\Software\Microsoft\Microsoft SQL
                                // Server\INST1\MSSQLServer\CurrentVersion, and the same
                                // CurrentVersion value name is read there.
                                if (IsNamedSQLInstance(mainKeyPath
                                    + @"\" 
                                    + strNamedInstanceValue 
                                    + @"\MSSQLServer\CurrentVersion"
                                    ,valueName))
                                {
                                    result = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {

                    // With no instance-names key, every direct subkey of the SQL Server root is
                    // tried as if it were an instance folder. Subkeys without the
                    // MSSQLServer\CurrentVersion value just return false and the loop moves on.
                    mssqlRootKey = Registry.LocalMachine.OpenSubKey(keyPath);

                    if (mssqlRootKey != null)
                    {
                        subKeyNames = mssqlRootKey.GetSubKeyNames();

                        foreach(string strMainSubKeyName in subKeyNames)
                        {
                            if (!String.IsNullOrEmpty(strMainSubKeyName))
                            {
                                if (IsNamedSQLInstance(mainKeyPath
                                    + @"\"
                                    + strMainSubKeyName
                                    + @"\MSSQLServer\CurrentVersion"
                                    , valueName))
                                {
                                    result = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true when the value at the given full key path exists and parses to at least
        /// SQL_VER. A missing key or value returns false.
        /// </summary>
        private static bool IsNamedSQLInstance(string keyName, string valueName)
        {
            // Init
            bool result = false;
            string strValue = string.Empty;
                        
            // Read the registery value for SQL
            object valObj = Microsoft.Win32.Registry.GetValue(keyName, valueName, null);
            if (valObj != null)
            {
                strValue = valObj.ToString();
                Version version1 = new Version(strValue);
                Version version2 = new Version(SQL_VER);

                if (version1.CompareTo(version2) >= 0)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Passes when the CLR Types CurrentVersion key has a Version string of at least
        /// SQL_CLR_TYPES_VER. For example, "10.51.2500.0" is greater than 10.50.
        /// </summary>
        private static bool IsSQLCLRInstalled()
        {
            // Init
            bool result = false;
            string strValue = string.Empty;

            string keyName = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Microsoft SQL Server 2008 Redist\SQL Server System CLR Types\CurrentVersion";
            string valueName = "Version";

            // Read the registery value for SQL System CLR
            object valObj = Microsoft.Win32.Registry.GetValue(keyName, valueName, null);
            if (valObj != null)
            {
                strValue = valObj.ToString();
                Version version1 = new Version(strValue);
                Version version2 = new Version(SQL_CLR_TYPES_VER);

                if (version1.CompareTo(version2) >= 0)
                {
                    result = true;
                }
            }

            return result;
        }
        #endregion

        #region Web Deploy
        /// <summary>
        /// Follows the same rule as the .NET check: the Install value under the MSDeploy\2 key must
        /// equal 1.
        /// </summary>
        private static bool IsWebDeployInstalled()
        {
            // Init
            int installValue = 0;
            bool result = false;

            string keyName = @"HKEY_LOCAL_MACHINE\Software\Microsoft\IIS Extensions\MSDeploy\2";
            string valueName = "Install";

            // Read the registery value for Web Deploy
            object valObj = Microsoft.Win32.Registry.GetValue(keyName, valueName, null);
            if (valObj != null)
            {
                installValue = Convert.ToInt32(valObj);
                if (1 == installValue)
                {
                    result = true;
                }
            }

            return result;
        }
        #endregion

        #region Oracle methods
        /// <summary>
        /// Finds a client home directory from the registry, then returns whether an oci.dll inside
        /// it meets OCI_VER. The registry work only picks the path, and the file version alone
        /// decides the result.
        /// </summary>
        private static bool IsOracleClientInstalled()
        {
            bool isInstalled = false;
            string keyPath = @"Software\Oracle";
            string mainKeyPath = @"HKEY_LOCAL_MACHINE\" + keyPath;
            string valueName = "ORACLE_HOME";
            
            // "Test" is the default returned when the Oracle key exists but has no ORACLE_HOME
            // value. A null result instead means the key itself is missing, which leaves the path
            // empty and the result false.
            object rootKeyOracleKey = Microsoft.Win32.Registry.GetValue(mainKeyPath, valueName, "Test");
            string sOraPath = string.Empty;
            
            if (rootKeyOracleKey != null)
            {
                string sValue = rootKeyOracleKey.ToString();
                //Check if there is a hive in ODAC folder, [always this happens if both Oracle_Client and ODAC are installed in the machine]
                if (0 == string.Compare(sValue, "Test", true)) //Ignorecase = True
                {
                    // Check via subkeys for ODAC
                    RegistryKey odacRootKey = Registry.LocalMachine.OpenSubKey(keyPath);

                    if (odacRootKey != null)
                    {
                        string[] subKeyNames = odacRootKey.GetSubKeyNames();

                        foreach (string strODACSubKeyName in subKeyNames)
                        {
                            if (!String.IsNullOrEmpty(strODACSubKeyName))
                            {
                                // The first subkey whose ORACLE_HOME is really present, that is,
                                // not the "Test" default, supplies the path, and the loop stops
                                // there.
                                object valodacObj = Microsoft.Win32.Registry.GetValue(mainKeyPath + @"\" + strODACSubKeyName, valueName, "Test");

                                if (valodacObj != null)
                                {
                                    string svalValue = valodacObj.ToString();
                                    if (0 != string.Compare(svalValue, "Test", true)) //Ignorecase = True
                                    {
                                        sOraPath = svalValue;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A top-level ORACLE_HOME is used directly without looking at any subkeys.
                    sOraPath = sValue;
                }
            }
            
            isInstalled = IsMatchingOciDllFound(sOraPath);
            
            return isInstalled;
        }

        /// <summary>
        /// An empty path returns false at once. Otherwise bin\oci.dll is tried before oci.dll at
        /// the root, and only the first file found is checked.
        /// </summary>
        private static bool IsMatchingOciDllFound(string sOCIPath)
        {
            // init
            bool result = false;

            if (!String.IsNullOrEmpty(sOCIPath))
            {
                FileVersionInfo fileVersionObject = null;
                bool foundFile = false;

                if (System.IO.File.Exists(sOCIPath + @"\bin\" + "oci.dll"))
                {

                    fileVersionObject = FileVersionInfo.GetVersionInfo(sOCIPath + @"\bin\" + "oci.dll");
                    foundFile = true;
                }
                else if (System.IO.File.Exists(sOCIPath + @"\" + "oci.dll"))
                {
                    fileVersionObject = FileVersionInfo.GetVersionInfo(sOCIPath + @"\" + "oci.dll");
                    foundFile = true;
                }
                
                if (foundFile)
                {
                    Version version1 = new Version(fileVersionObject.FileMajorPart,
                        fileVersionObject.FileMinorPart,
                        fileVersionObject.FileBuildPart,
                        fileVersionObject.FilePrivatePart
                        );

                    Version version2 = new Version(OCI_VER);

                    int VersionComparer = version1.CompareTo(version2);

                    if (VersionComparer >= 0)
                    {
                        result = true;
                    }
                }

            }

            return result;
        }

        private static bool IsODPNETInstalled()
        {
            // Init
            bool result = false;
            string[] subKeyNames;

            string keyName = @"Software\Oracle\ODP.NET";

            RegistryKey odpNetRootKey = Registry.LocalMachine.OpenSubKey(keyName);

            if (odpNetRootKey != null)
            {
                subKeyNames = odpNetRootKey.GetSubKeyNames();

                Version minVersion = new Version(ODPNET_VER);
                Version subKeyVersion;
                int VersionComparer;

                foreach (string strSubKeyName in subKeyNames)
                {
                    if (!String.IsNullOrEmpty(strSubKeyName))
                    {
                        subKeyVersion = new Version(strSubKeyName);
                        VersionComparer = subKeyVersion.CompareTo(minVersion);

                        if (VersionComparer >= 0)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }

            return result;
        }
        #endregion

        #endregion
    }
}
