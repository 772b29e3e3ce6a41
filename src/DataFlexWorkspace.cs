/*
 * Models a DataFlex workspace opened from its .sws file. Open reads the version and project list
 * from the .sws and follows ConfigFile to a second ini holding the workspace paths. It then loads
 * packages.json and szWorkspace.json from the .sws folder, reads the filelist, and opens each
 * listed library as a nested workspace. FullyQualifiedWsPath resolves relative paths against
 * configPath plus Home, and CompilerMakePath uses it to build a ';'-separated search path from
 * this workspace, its libraries and the installed system. Registry info for each DataFlex version
 * is cached in a static list shared by all instances.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using Microsoft.Win32;



namespace DataFlex {
    /// <summary>
    /// In-memory form of packages.json; the list starts empty, so a workspace without that file has
    /// no packages rather than a null list.
    /// </summary>
    public class WorkspacePackagesConfig {
        public string Version { get; set; }
        public List<WorkspacePackage> Packages;

        public WorkspacePackagesConfig() {
            Packages = new List<WorkspacePackage>();
        }
    }

    public class WorkspaceAllaRoConfig {
        public ObservableCollection<WorkspaceProjectGroup> ProjectGroups { get; set; }

        public WorkspaceAllaRoConfig() {
            ProjectGroups = new ObservableCollection<WorkspaceProjectGroup>();
        }
    }

    /// <summary>
    /// libraryId is the key the library has in the .sws Libraries section, such as "Lib2".
    /// dfWorkspace is the nested workspace that Open creates for it, and it stays null for a
    /// library added by AddLibrary.
    /// </summary>
    public class WorkspaceLibrary {
        public string libraryId { get; set; }
        public string libraryPath { get; set; }
        public DataFlexWorkspace dfWorkspace;
    }

    public class WorkspaceProjectGroup : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached. Name is the only property that
        /// calls it; changes to Projects are reported by the collection itself.
        /// </summary>
        public void NotifyPropertyChanged(string propName) {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        private string _name;

        public string Name {
            get { return _name; }
            set {
                this._name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public ObservableCollection<WorkspaceProject> Projects { get; set; }

        public WorkspaceProjectGroup() {
            Projects = new ObservableCollection<WorkspaceProject>();
        }

    }

    public class WorkspaceProject : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName) {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public string projectId { get; set; }
        public string projectFile { get; set; }

    }
    
    
    
    [Serializable]
    public class DataFlexWorkspace {

        /// <summary>
        /// Cache shared across all workspaces and never pruned. A version whose lookup failed is
        /// cached too, with Installed false, so the registry is not read again for it in this
        /// process.
        /// </summary>
        public static List<DataFlexSystemInfo> DataFlexSystems = new List<DataFlexSystemInfo>();
        public static DataFlexSystemInfo GetDFSystemInfo(string versionWanted) {

            try {

                // Matching is exact string equality, so "19.1" and "19.10" are separate entries
                // even though they parse to the same number.
                var lookupSystems = from e in DataFlexSystems where e.Version == versionWanted select e;
                if (lookupSystems.Count() > 0) {

                    DataFlexSystemInfo si = lookupSystems.FirstOrDefault();
                    if (si != null)
                        return si;
                    

                }

            }
            catch (Exception e) {
                throw e;
            }

            // Not found - read system info for version

            try {
                // The constructor catches its own registry and parse errors, so an uninstalled
                // version yields an entry with Installed false rather than an exception.
                DataFlexSystemInfo si = new DataFlexSystemInfo(versionWanted);

                DataFlexSystems.Add(si);

                return si;
            }
            catch (Exception e) {
                throw e;
            }

        }

        public DataFlexSystemInfo GetDFSystemInfo() {
            return GetDFSystemInfo(dfVersion);
            
        }

        public DataFlexFilelist fileList { get; set; }
        public WorkspacePackagesConfig PackagesConfig;
        public WorkspaceAllaRoConfig AllaRoConfig;
        Exception packagesConfigError;      // Why packages.json could not be read; it is then not written over
        Exception allaRoConfigError;        // The same for szWorkspace.json


        public bool Opened { get; set; }

        public string swsFilePath { get; set; }
        public string wsPath { get; set; }
        public string ConfigFile { get; set; }
        public string configPath { get; set; }      // Home relative to ConfigFile
        public string dfVersion { get; set; }

        public List<WorkspaceLibrary> Libraries { get; set; }

        public ObservableCollection<WorkspaceProject> Projects { get; set; }

        public string Description { get; set; }
        public string Home { get; set; }
        public string AppSrcPath { get; set; }
        public string BitmapPath { get; set; }
        public string DataPath { get; set; }
        public string DdSrcPath { get; set; }
        public string HelpPath { get; set; }
        public string IdeSrcPath { get; set; }
        public string ProgramPath { get; set; }
        public string AppHtmlPath { get; set; }

        public string FirstAppSrcPath {
            get {
                // Returns the first ';'-separated entry unresolved; for example,
                // "AppSrc;..\Shared" gives "AppSrc", and a value with no ';' is returned whole.
                string[] li = AppSrcPath.Split(';');
                return li[0];
            }
        }


        public string FileList { get; set; }

        public string FullyQualifiedWsPath(string path) {
            // Joins configPath, Home and path, then Uri.LocalPath collapses "." and ".." segments.
            // For example, configPath C:\Ws\Programs, Home "..\" and path "AppSrc" give
            // C:\Ws\AppSrc. In Path.Combine a rooted path replaces the earlier parts, and
            // configPath must be absolute for the Uri to parse.
            string doc = Path.Combine(configPath, Home);
            doc = Path.Combine(doc, path);

            doc = new Uri(doc).LocalPath;
            return doc;
        }

        public string WorkspaceHomePath() {
            string doc = Path.Combine(configPath, Home);
            doc = new Uri(doc).LocalPath;
            return doc;
        }

        /// <summary>
        /// Gathers AppSrc paths of every opened library depth-first, with each library's own folders
        /// before those of its nested libraries, joined by ';'.
        /// </summary>
        public string AllLibraryAppSrcPaths() {
            string cmp = "";

            foreach (WorkspaceLibrary lib in Libraries) {
                // A library whose nested workspace is missing or failed to open adds nothing, and
                // neither do its own libraries.
                if (lib.dfWorkspace != null) {
                    if (lib.dfWorkspace.Opened) {
                        if (!String.IsNullOrEmpty(lib.dfWorkspace.AppSrcPath)) {
                            foreach (string asp in lib.dfWorkspace.AppSrcPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                                if (!String.IsNullOrEmpty(cmp)) cmp += ";";
                                cmp += lib.dfWorkspace.FullyQualifiedWsPath(asp);
                            }
                        }

                        // The recursion adds nested libraries after this library's own folders,
                        // and each nested path is resolved against that library's own configPath
                        // and Home.
                        string add = lib.dfWorkspace.AllLibraryAppSrcPaths();

                        if (!String.IsNullOrEmpty(add)) {
                            if (!String.IsNullOrEmpty(cmp)) cmp += ";";
                            cmp += add;
                        }
                    }
                }
            } 

            return cmp;
        }

        /// <summary>
        /// Search order is this workspace's AppSrc entries, then every library's AppSrc entries,
        /// then DdSrc, Data and Bitmap, then the Bitmap path of each directly listed library, and
        /// last the system make path. For example, AppSrc "AppSrc" with one library gives
        /// C:\Ws\AppSrc;C:\Lib\AppSrc;C:\Ws\DDSrc;...;SystemMakePath.
        /// </summary>
        public string CompilerMakePath {
            get {
                DataFlexSystemInfo d = this.GetDFSystemInfo();

                string cmp = "";

                // Do AppSrc first
                char[] delimiterChars = { ';' };
                // Only AppSrcPath is split on ';'; DdSrc, Data and Bitmap are each resolved as a
                // single path.
                string[] appSrcPaths = AppSrcPath.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                foreach (string asp in appSrcPaths) {
                    if (!String.IsNullOrEmpty(cmp)) cmp += ";";
                    cmp += FullyQualifiedWsPath(asp);
                }

                // Do Libraries
                string addMake = AllLibraryAppSrcPaths();
                if (!String.IsNullOrEmpty(addMake)) {
                    if (!String.IsNullOrEmpty(cmp)) cmp += ";";
                    cmp += addMake;
                }

                // Append DdSrc, Data, Bitmap in that order
                if (!String.IsNullOrEmpty(DdSrcPath)) cmp = cmp + ";" + FullyQualifiedWsPath(DdSrcPath);
                if (!String.IsNullOrEmpty(DataPath)) cmp = cmp + ";" + FullyQualifiedWsPath(DataPath);
                if (!String.IsNullOrEmpty(BitmapPath)) cmp = cmp + ";" + FullyQualifiedWsPath(BitmapPath);

                // Add Workspace library bitmap paths in front of the global native path
                foreach (WorkspaceLibrary lib in Libraries) {
                    if (lib.dfWorkspace != null) {
                        if (lib.dfWorkspace.Opened) {
                            if (!String.IsNullOrEmpty(lib.dfWorkspace.BitmapPath))
                                cmp = cmp + ";" + lib.dfWorkspace.FullyQualifiedWsPath(lib.dfWorkspace.BitmapPath);                          
                        }
                    }
                }

                // Append the system makePath
                cmp = cmp + ";" + d.SystemMakePath;
                // SystemMakePath is null when the version is not installed or its Workspaces key
                // could not be read, and the result then ends with a bare ';'.
                return cmp;
            }
        }


        void Cl_OnCompileMessage(string text) {
        }
        void Cl_OnCriticalError(string text) {
        }
        void Cl_OnBeginCompile() {
        }
        
        /// <summary>
        /// Creates the collections that Open fills, so they are non-null even if Open returns
        /// early. Open only adds to them, so calling Open again on the same instance appends to the
        /// earlier projects and libraries.
        /// </summary>
        void Init() {
            Opened = false;
            Libraries = new List<WorkspaceLibrary>();
            Projects = new ObservableCollection<WorkspaceProject>();
            PackagesConfig = new WorkspacePackagesConfig();
            AllaRoConfig = new WorkspaceAllaRoConfig();
        }

        public DataFlexWorkspace() {
            Init();
        }

        public DataFlexWorkspace(string swsFilePath) {
            Init();
            Open(swsFilePath);
        }

        public void RemovePackage(Guid pvId, bool writeConfig) {
            // Only the first package with this version id is removed; if none matches, nothing is
            // written.
            WorkspacePackage pkg = this.PackagesConfig.Packages.Find(e => e.PackageVersionId.Equals(pvId));
            if (pkg != null) {

                this.PackagesConfig.Packages.Remove(pkg);

                if (writeConfig) {
                    WritePackagesConfig();
                }

            }

        }

        public void WritePackagesConfig() {
            // Refuses to write when Open failed to parse an existing packages.json, so that file
            // is not overwritten with the empty default; the read error is passed on as the inner
            // exception.
            if (packagesConfigError != null)
                throw new Exception("Error reading packages.json", packagesConfigError);

            try {

                string doc = wsPath;
                doc = new Uri(doc).LocalPath;
                // The file sits beside the .sws file, where Open reads it from.
                doc = Path.Combine(doc, "packages.json");

                string output = JsonConvert.SerializeObject(this.PackagesConfig);
                File.WriteAllText(doc, output);

            }
            catch (Exception e) {
                throw new Exception("Error writing packages.json", e);
            }

        }

        public void AddPackage(WorkspacePackage pkg, bool writeConfig) {
            // There is no duplicate check: adding the same package twice keeps two entries, and
            // RemovePackage removes one per call.
            this.PackagesConfig.Packages.Add(pkg);

            if (writeConfig) {
                WritePackagesConfig();
            }

        }

        public void AddLibrary(string sLibSWS) {
            // The new id continues from the last library in the list, not the highest. With ids
            // Lib1 and Lib3 in that order, "Lib3".Substring(3) is 3 and the new id is Lib4. An id
            // whose tail is not a number falls back to Lib1.
            string sLibID;
            
            if (Libraries.Count == 0) 
                sLibID = "Lib1"; 
            else {
                try {
                    uint libId = Convert.ToUInt32(Libraries[Libraries.Count - 1].libraryId.Substring(3));
                    sLibID = "Lib" + (libId+1);
                } catch (Exception e) {
                    sLibID = "Lib1"; 
                }
            }

            if (!String.IsNullOrEmpty(sLibID)) {
                // The new library's dfWorkspace stays null, so the path builders skip it until the
                // workspace is opened again.
                WorkspaceLibrary lib = new WorkspaceLibrary();
                lib.libraryId = sLibID;
                lib.libraryPath = sLibSWS;
                Libraries.Add(lib);

                // Write to ini
                IniFile ini = new IniFile(swsFilePath);
                ini.Write(sLibID, sLibSWS, "Libraries");
            }
        }

        public void RemoveLibrary(string sLibSWS) {
            if (Libraries.Count == 0) return;

            // Paths are compared case-insensitively as written in the .sws, not resolved, so a
            // relative path and an absolute path to the same file do not match. Only the first
            // match is removed.
            WorkspaceLibrary lib = Libraries.Find(e => e.libraryPath.ToUpper() == sLibSWS.ToUpper());

            if (lib != null) {
                Libraries.Remove(lib);
                
                // Write to ini
                IniFile ini = new IniFile(swsFilePath);
                ini.DeleteKey(lib.libraryId, "Libraries");
            }
        }

        public bool Open(string filepath) {
            // Opened stays false on every early return and becomes true only at the end.
            Opened = false;

            if (string.IsNullOrEmpty(filepath)) return false;

            swsFilePath = filepath;
            // wsPath comes from the path as given and must be absolute, because the Uri
            // conversions below throw on a relative path and Open does not catch them.
            wsPath = Path.GetDirectoryName(filepath);

            IniFile iniTop = new IniFile(filepath);

            // First we read the IDE version used
            dfVersion = iniTop.Read("Version", "Properties");
            if (string.IsNullOrEmpty(dfVersion)) 
                return false;

            // Read IDE and Make paths
            try {
                // This call only fills the static cache and its errors are swallowed;
                // CompilerMakePath looks the version up again later.
                GetDFSystemInfo(dfVersion);
            }
            catch (Exception e) {

            }

            ConfigFile = iniTop.Read("ConfigFile", "WorkspacePaths");

            List<string> slKeysProj = iniTop.GetKeys("Projects");
            foreach (string pKey in slKeysProj) {
                WorkspaceProject proj = new WorkspaceProject();
                proj.projectId = pKey;
                proj.projectFile = iniTop.Read(pKey, "Projects");

                Projects.Add(proj);
            }

            // Build fully qualified ConfigFile path
            string configFilePath = Path.Combine(wsPath, ConfigFile);
            // ConfigFile is relative to the .sws folder: wsPath C:\Ws with "Programs\Config.ws"
            // gives configPath C:\Ws\Programs, which FullyQualifiedWsPath then combines with Home.
            configFilePath = new Uri(configFilePath).LocalPath;
            configPath = Path.GetDirectoryName(configFilePath);

            // Read the Ini located by ConfigFile
            IniFile ini = new IniFile(configFilePath);

            Home = ini.Read("Home", "Workspace");   // Relative path
            Description = ini.Read("Description", "Workspace");
            AppSrcPath = ini.Read("AppSrcPath", "Workspace");
            BitmapPath = ini.Read("BitmapPath", "Workspace");
            DataPath = ini.Read("DataPath", "Workspace");
            DdSrcPath = ini.Read("DdSrcPath", "Workspace");
            HelpPath = ini.Read("HelpPath", "Workspace");
            IdeSrcPath = ini.Read("IdeSrcPath", "Workspace");
            ProgramPath = ini.Read("ProgramPath", "Workspace");
            AppHtmlPath = ini.Read("AppHtmlPath", "Workspace");   // Relative path
            FileList = ini.Read("FileList", "Workspace");

            string packagesConfig = wsPath;
            packagesConfig = new Uri(packagesConfig).LocalPath;
            packagesConfig = Path.Combine(packagesConfig, "packages.json");

            // Cleared before reading, so a reopened instance forgets an earlier read error. It is
            // set only when the file exists and fails to parse, so a missing file still allows
            // writing.
            packagesConfigError = null;
            if (File.Exists(packagesConfig)) {
                try {
                    using (StreamReader file = File.OpenText(packagesConfig)) {
                        JsonSerializer serializer = new JsonSerializer();
                        // An unreadable packages.json leaves the empty default config in place,
                        // and WritePackagesConfig then refuses to write over the file.
                        this.PackagesConfig = (WorkspacePackagesConfig)serializer.Deserialize(file, typeof(WorkspacePackagesConfig));
                    }
                }
                catch (Exception e) {
                    packagesConfigError = e;
                }
            }

            string allaroCfg = wsPath;
            allaroCfg = new Uri(allaroCfg).LocalPath;
            allaroCfg = Path.Combine(allaroCfg, "szWorkspace.json");

            allaRoConfigError = null;
            if (File.Exists(allaroCfg)) {
                try {
                    using (StreamReader file = File.OpenText(allaroCfg)) {
                        JsonSerializer serializer = new JsonSerializer();
                        // An unreadable szWorkspace.json is handled the same way, by SaveAllaRoConfig.
                        this.AllaRoConfig = (WorkspaceAllaRoConfig)serializer.Deserialize(file, typeof(WorkspaceAllaRoConfig));
                    }
                }
                catch (Exception e) {
                    allaRoConfigError = e;
                }
            }

            // DataFlexFilelist catches its own read errors, so a missing filelist gives an empty
            // Entries list rather than an exception.
            fileList = new DataFlexFilelist(FullyQualifiedWsPath(FileList));
            
            List<string> slKeysLib = iniTop.GetKeys("Libraries");
            foreach (string pKey in slKeysLib) {
                WorkspaceLibrary lib = new WorkspaceLibrary();
                lib.libraryId = pKey;
                // The library path is resolved against this workspace's home, and the nested Open
                // recurses into that library's own libraries. A library that fails to open is
                // still listed, with Opened false.
                lib.libraryPath = iniTop.Read(pKey, "Libraries");

                // Open library workspace for info
                lib.dfWorkspace = new DataFlexWorkspace(FullyQualifiedWsPath(lib.libraryPath));

                Libraries.Add(lib);
            }

            Opened = true;
            return true;
        }
        
        public void SaveAllaRoConfig() {
            // Same guard as WritePackagesConfig, but write errors here reach the caller unwrapped.
            if (allaRoConfigError != null)
                throw new Exception("Error reading szWorkspace.json", allaRoConfigError);

            string doc = wsPath;
            doc = new Uri(doc).LocalPath;
            doc = Path.Combine(doc, "szWorkspace.json");

            string output = JsonConvert.SerializeObject(this.AllaRoConfig);
            File.WriteAllText(doc, output);

        }
        
    }
}
