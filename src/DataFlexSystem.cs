/*
 * Looks up a DataFlex installation in the local machine registry for a given version string and
 * holds what it finds. The constructor picks the registry root from the version number and reads
 * the version values, then the Defaults, DFComp and Workspaces subkeys. It also lists the
 * registered web applications with their program paths. Installed becomes true only when every
 * read succeeds; any failure is caught and leaves it false, so callers check Installed rather than
 * catching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;



namespace DataFlex {
    /// <summary>
    /// One registered web application; the registry reader fills only Name and ProgramPath, and the
    /// other properties stay null.
    /// </summary>
    [Serializable]
    public class DataFlexSystemInfoWebApplication {

        public string Name { get; set; }
        public string ProgramPath { get; set; }
        public string ProgramSourcePath { get; set; }
        public string VirtualFolder { get; set; }
        public string TestUrl { get; set; }
    }

    [Serializable]
    public class DataFlexSystemInfoWebAppServer {
        public List<DataFlexSystemInfoWebApplication> WebApplications { get; set; }

        /// <summary>
        /// The list is created here, so an instance with no web applications still has an empty
        /// list.
        /// </summary>
        public DataFlexSystemInfoWebAppServer() {
            WebApplications = new List<DataFlexSystemInfoWebApplication>();
        }
    }


    [Serializable]
    public class DataFlexSystemInfo {
        public string Version { get; set; }     // The version looked up, the key of the cache
        public bool Installed { get; set; }
        public string RootRegKey { get; set; }
        public string CurrentVersion { get; set; }
        public string CurrentVersionDescription { get; set; }
        public string InstalledLanguage { get; set; }

        public string dbAdminMode { get; set; }
        public string DFPath { get; set; }
        public string VDFRootDir { get; set; }
        public string MakePath { get; set; }
        public string SystemDFPath { get; set; }
        public string SystemMakePath { get; set; }

        public DataFlexSystemInfoWebAppServer WebAppServer;

        /// <summary>
        /// Leaves every registry value null and Installed false; only WebAppServer is set up.
        /// </summary>
        public DataFlexSystemInfo() {
            WebAppServer = new DataFlexSystemInfoWebAppServer();

        }

        public DataFlexSystemInfo(string version) {
            Version = version;
            Installed = false;
            WebAppServer = new DataFlexSystemInfoWebAppServer();

            try {
                // The version must parse as a number with a '.' decimal separator whatever the
                // machine culture. Text such as "19.1a" throws FormatException and ends in the
                // catch with Installed false.
                double d = Convert.ToDouble(version, CultureInfo.InvariantCulture);
                RootRegKey = "";

                // The number only chooses the vendor and product path, and the version text itself
                // is appended. So "19.1" reads Software\Data Access Worldwide\DataFlex\19.1, while
                // "12.0" falls under the Visual DataFlex path.
                if (d < 8.0) {
                    RootRegKey = @"Software\Data Access Corporation\Visual DataFlex" + @"\" + version;
                } else if (d < 18.0) {
                    RootRegKey = @"Software\Data Access Worldwide\Visual DataFlex" + @"\" + version;
                } else {
                    RootRegKey = @"Software\Data Access Worldwide\DataFlex" + @"\" + version;
                }

                RegistryKey key = Registry.LocalMachine.OpenSubKey(RootRegKey);
                // A missing root key means the version is not installed; the instance then keeps
                // Installed false and all values null.
                if (key != null) {
                    CurrentVersion = (string)key.GetValue("CurrentVersion");
                    CurrentVersionDescription = (string)key.GetValue("CurrentVersionDescription");
                    InstalledLanguage = (string)key.GetValue("Installed Language");

                    key.Close();
                    // The three subkeys are expected to exist. If one is missing, key is null and
                    // GetValue throws; the catch then sets Installed false, and values read before
                    // that point stay set.
                    key = Registry.LocalMachine.OpenSubKey(RootRegKey + @"\Defaults");

                    dbAdminMode = (string)key.GetValue("dbAdminMode");
                    DFPath = (string)key.GetValue("DFPath");
                    VDFRootDir = (string)key.GetValue("VDFRootDir");

                    key.Close();
                    key = Registry.LocalMachine.OpenSubKey(RootRegKey + @"\DFComp");
                    MakePath = (string)key.GetValue("MakePath");

                    key.Close();
                    key = Registry.LocalMachine.OpenSubKey(RootRegKey + @"\Workspaces");
                    SystemDFPath = (string)key.GetValue("SystemDFPath");
                    SystemMakePath = (string)key.GetValue("SystemMakePath");
                    key.Close();

                    // Read IIS Virtual Folders (web applications)
                    string webApplicationsRegKey = RootRegKey + @"\" + @"WebApp Server\Web Applications";
                    RegistryKey keyWebApplications = Registry.LocalMachine.OpenSubKey(webApplicationsRegKey);
                    if (keyWebApplications != null) {
                        // An app is listed for every subkey, even when its own key cannot be
                        // opened, in which case its ProgramPath stays null.
                        string[] vfolders = keyWebApplications.GetSubKeyNames();
                        foreach (string vfolder in vfolders) {
                            DataFlexSystemInfoWebApplication newApp = new DataFlexSystemInfoWebApplication();
                            newApp.Name = vfolder;

                            // We have the virtual folder name, so we read the web app information
                            RegistryKey keyWebApp = Registry.LocalMachine.OpenSubKey(webApplicationsRegKey + "\\" + vfolder);
                            if (keyWebApp != null) {
                                newApp.ProgramPath = (string)keyWebApp.GetValue("ProgramPath");
                                keyWebApp.Close();

                            }

                            WebAppServer.WebApplications.Add(newApp);
                        }
                        keyWebApplications.Close();
                    }


                    // Reached only after all the reads above succeed.
                    Installed = true;
                }
            }
            catch (Exception e) {
                Installed = false;
            }


        }

    }

}
