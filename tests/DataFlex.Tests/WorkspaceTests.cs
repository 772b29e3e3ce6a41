using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace DataFlex.Tests {

    /// <summary>
    /// Each test works on a copy of example/Sample in a temporary folder; registry keys it lays
    /// under HKLM (Mono's file-backed registry) are deleted after it.
    /// </summary>
    public class WorkspaceTests : IDisposable {
        /// <summary>
        /// A fresh folder per test instance. xUnit makes one instance per test, so copies are never
        /// shared between tests.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "dfws-" + Guid.NewGuid().ToString("N"));
        readonly List<string> regKeys = new List<string>();

        public WorkspaceTests() {
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample");
            foreach (string f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories)) {
                // Cutting off the sample folder and its separator leaves the path relative to it.
                string target = Path.Combine(dir, f.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target);
            }
        }

        public void Dispose() {
            Directory.Delete(dir, true);
            // Passing false means a key that is already gone does not throw. Only the version keys
            // are removed; the roots above them stay.
            foreach (string key in regKeys) Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        string Sws { get { return Path.Combine(dir, "Sample.sws"); } }

        DataFlexWorkspace OpenSample() {
            DataFlexWorkspace ws = new DataFlexWorkspace(Sws);
            Assert.True(ws.Opened);
            return ws;
        }

        void LayInstall(string root, string version, bool withWorkspaces) {
            string key = root + @"\" + version;
            // The key is recorded before it is created, so Dispose still removes it if a later
            // SetValue fails.
            regKeys.Add(key);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue("CurrentVersion", version);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key + @"\Defaults")) k.SetValue("DFPath", "/df/Usr");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key + @"\DFComp")) k.SetValue("MakePath", "/df/Make");
            // Without the Workspaces subkey the version counts as not installed, as the 23.1
            // install shows.
            if (withWorkspaces)
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key + @"\Workspaces")) k.SetValue("SystemMakePath", "/df/Pkg");
            // The subkey name under Web Applications becomes the application's Name.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key + @"\WebApp Server\Web Applications\order")) k.SetValue("ProgramPath", "/web/Order");
        }

        [Fact]
        public void OpenReadsTheSwsTheConfigFileAndTheLibraries() {
            DataFlexWorkspace ws = OpenSample();

            Assert.Equal("19.1", ws.dfVersion);
            Assert.Equal(new[] { "Project0=Order.src", "Project1=Customer.src" }, ws.Projects.Select(p => p.projectId + "=" + p.projectFile));
            // Home is kept as written; WorkspaceHomePath resolves it.
            Assert.Equal(@"..\", ws.Home);
            Assert.Equal("Order Entry Sample", ws.Description);
            Assert.Equal(@".\AppSrc;.\AppSrc\Reports;", ws.AppSrcPath);
            Assert.Equal(@".\DDSrc", ws.DdSrcPath);
            Assert.Equal(@".\Data\Filelist.cfg", ws.FileList);

            WorkspaceLibrary lib = Assert.Single(ws.Libraries);
            Assert.Equal("Lib1", lib.libraryId);
            Assert.True(lib.dfWorkspace.Opened);
            // The library's description comes from its own workspace files.
            Assert.Equal("Shared Library", lib.dfWorkspace.Description);
        }

        [Fact]
        public void OpenNeedsAVersionAndMatchesNamesWithoutRegardToCase() {
            DataFlexWorkspace ws = new DataFlexWorkspace();
            Assert.False(ws.Open(""));

            // Without a Version under [Properties] the file does not open, even with a config file
            // named.
            File.WriteAllText(Sws, "[WorkspacePaths]\r\nConfigFile=.\\Programs\\Config.ws\r\n");
            Assert.False(ws.Open(Sws));
            Assert.False(ws.Opened);

            // Upper-case names, lower-case names and spaces around the value all still read. This
            // .sws has no description, so Description comes from the config file.
            File.WriteAllText(Sws, "[PROPERTIES]\r\nVERSION = 19.1 \r\n[workspacepaths]\r\nconfigfile=.\\Programs\\Config.ws\r\n");
            Assert.True(ws.Open(Sws));
            Assert.Equal("19.1", ws.dfVersion);
            Assert.Equal("Order Entry Sample", ws.Description);
        }

        [Fact]
        public void PathsResolveAgainstTheConfigFolderAndHome() {
            DataFlexWorkspace ws = OpenSample();

            // Home "..\" is applied to the Programs folder holding Config.ws, giving dir plus a
            // trailing separator.
            Assert.Equal(dir + "/", ws.WorkspaceHomePath());
            Assert.Equal(Path.Combine(dir, "Data", "Filelist.cfg"), ws.FullyQualifiedWsPath(ws.FileList));
            // Only the first entry of ".\AppSrc;.\AppSrc\Reports;" is returned, and it stays
            // relative.
            Assert.Equal(@".\AppSrc", ws.FirstAppSrcPath);
        }

        [Fact]
        public void FileListKeepsSlotNumbersAndSkipsEmptySlots() {
            DataFlexWorkspace ws = OpenSample();

            // Slot 3 is empty and skipped, so the numbers have a gap and Entries[2] is slot 4.
            Assert.Equal(new[] { 1, 2, 4 }, ws.fileList.Entries.Select(e => e.EntryNumber));
            FileListSlot slot = ws.fileList.Entries[2];
            Assert.Equal("OrderHea", slot.FileName);
            Assert.Equal("Order Headers", slot.Description);
            Assert.Equal("ORDERHEA", slot.TableName);
        }

        [Fact]
        public void FileListRejectsAMissingFileAndAWrongHeader() {
            string path = Path.Combine(dir, "Data", "Filelist.cfg");
            DataFlexFilelist list = new DataFlexFilelist(path);
            Assert.NotEmpty(list.Entries);

            Assert.False(list.Open(Path.Combine(dir, "missing.cfg")));
            // A failed Open clears the entries read by an earlier one.
            Assert.Empty(list.Entries);

            byte[] data = File.ReadAllBytes(path);
            // Only the first byte changes, so the header check alone rejects this file.
            data[0] = (byte)'F';
            File.WriteAllBytes(path, data);
            Assert.False(list.Open(path));
            Assert.Empty(list.Entries);
        }

        [Fact]
        public void SystemInfoReadsTheInstallUnderTheRootItsVersionSelects() {
            LayInstall(@"Software\Data Access Worldwide\DataFlex", "23.0", true);
            // The same layout under the other root; 12.1 is found there.
            LayInstall(@"Software\Data Access Worldwide\Visual DataFlex", "12.1", true);
            LayInstall(@"Software\Data Access Worldwide\DataFlex", "23.1", false);

            DataFlexSystemInfo si = DataFlexWorkspace.GetDFSystemInfo("23.0");
            Assert.True(si.Installed);
            Assert.Equal("23.0", si.CurrentVersion);
            Assert.Equal("/df/Usr", si.DFPath);
            Assert.Equal("/df/Make", si.MakePath);
            Assert.Equal("/df/Pkg", si.SystemMakePath);
            DataFlexSystemInfoWebApplication app = Assert.Single(si.WebAppServer.WebApplications);
            Assert.Equal("order", app.Name);
            Assert.Equal("/web/Order", app.ProgramPath);

            Assert.True(new DataFlexSystemInfo("12.1").Installed);

            Assert.False(new DataFlexSystemInfo("23.1").Installed);     // no Workspaces subkey

            // A version that is not installed is looked up once, then served from the cache.
            DataFlexSystemInfo missing = DataFlexWorkspace.GetDFSystemInfo("30.0");
            Assert.False(missing.Installed);
            // The same object comes back, so the miss is cached rather than looked up again.
            Assert.Same(missing, DataFlexWorkspace.GetDFSystemInfo("30.0"));
        }

        [Fact]
        public void CompilerMakePathListsTheFoldersInOrder() {
            LayInstall(@"Software\Data Access Worldwide\DataFlex", "24.0", true);
            // Switching to 24.0 points the workspace at the install laid above, whose
            // SystemMakePath ends the list.
            File.WriteAllText(Sws, File.ReadAllText(Sws).Replace("Version=19.1", "Version=24.0"));
            DataFlexWorkspace ws = OpenSample();

            // The order is workspace AppSrc folders, then the library's, then DDSrc, Data, and the
            // workspace and library bitmaps. Relative paths become absolute under dir.
            string[] expected = { "AppSrc", "AppSrc/Reports", "Library/AppSrc", "Library/AppSrc/Shared", "DDSrc", "Data", "Bitmaps", "Library/Bitmaps" };
            Assert.Equal(string.Join(";", expected.Select(p => Path.Combine(dir, p))) + ";/df/Pkg", ws.CompilerMakePath);
        }

        [Fact]
        public void AddAndRemoveLibraryRewriteOnlyTheirLine() {
            string original = File.ReadAllText(Sws);
            OpenSample().AddLibrary(@".\Other\Other.sws");

            DataFlexWorkspace ws = OpenSample();
            Assert.Equal(new[] { "Lib1", "Lib2" }, ws.Libraries.Select(l => l.libraryId));
            Assert.Equal(@".\Other\Other.sws", ws.Libraries[1].libraryPath);
            Assert.Equal(2, ws.Projects.Count);

            // Matching ignores case, and removal leaves the file byte for byte as it was before.
            ws.RemoveLibrary(@".\OTHER\other.sws");
            Assert.Equal(original, File.ReadAllText(Sws));

            // A workspace without a [Libraries] section gets one.
            string libSws = Path.Combine(dir, "Library", "Library.sws");
            new DataFlexWorkspace(libSws).AddLibrary(@".\Other\Other.sws");
            // Numbering starts at Lib1 when the section is new.
            Assert.Equal("Lib1", Assert.Single(new DataFlexWorkspace(libSws).Libraries).libraryId);
        }

        [Fact]
        public void PackagesAreWrittenToPackagesJsonAndReadBack() {
            DataFlexWorkspace ws = OpenSample();
            Guid id = Guid.NewGuid();
            ws.AddPackage(new WorkspacePackage() { PackageId = "Sample.Charts", PackageVersionId = id, Name = "Charts", Version = "2.0", Status = WorkspacePackageStatus.Downloaded }, true);
            // Status is stored by its name, not its number.
            Assert.Contains("\"Status\":\"Downloaded\"", File.ReadAllText(Path.Combine(dir, "packages.json")));

            ws = OpenSample();
            Assert.Equal(new[] { "Grid Controls", "Charts" }, ws.PackagesConfig.Packages.Select(p => p.Name));
            // The package already in the sample keeps its Installed status.
            Assert.Equal(WorkspacePackageStatus.Installed, ws.PackagesConfig.Packages[0].Status);

            ws.RemovePackage(id, true);
            Assert.Equal("Grid Controls", Assert.Single(OpenSample().PackagesConfig.Packages).Name);

            // An unreadable packages.json is opened as empty, and is not written over.
            File.WriteAllText(Path.Combine(dir, "packages.json"), "{ not json");
            ws = OpenSample();
            Assert.Empty(ws.PackagesConfig.Packages);
            // Assert.Throws needs exactly Exception, not a subclass. The bad file must survive the
            // failed add.
            Assert.Throws<Exception>(() => ws.AddPackage(new WorkspacePackage(), true));
            Assert.Equal("{ not json", File.ReadAllText(Path.Combine(dir, "packages.json")));
        }

        [Fact]
        public void ProjectGroupsSurviveSaveAndOpen() {
            DataFlexWorkspace ws = OpenSample();
            WorkspaceProjectGroup group = new WorkspaceProjectGroup() { Name = "Orders" };
            group.Projects.Add(new WorkspaceProject() { projectId = "Project0", projectFile = "Order.src" });
            ws.AllaRoConfig.ProjectGroups.Add(group);
            ws.SaveAllaRoConfig();

            WorkspaceProjectGroup read = Assert.Single(OpenSample().AllaRoConfig.ProjectGroups);
            Assert.Equal("Orders", read.Name);
            Assert.Equal("Order.src", Assert.Single(read.Projects).projectFile);

            File.WriteAllText(Path.Combine(dir, "szWorkspace.json"), "{ not json");
            // The same rule holds for szWorkspace.json: a save over unreadable content throws and
            // leaves the file alone.
            Assert.Throws<Exception>(() => OpenSample().SaveAllaRoConfig());
            Assert.Equal("{ not json", File.ReadAllText(Path.Combine(dir, "szWorkspace.json")));
        }

        [Fact]
        public void PackageInfoNamesALibWSComponentByItsFolder() {
            dfPackageInfo info = JsonConvert.DeserializeObject<dfPackageInfo>(
                "{\"PackageId\":\"Sample.Grid\",\"Components\":[" +
                "{\"Type\":\"LibWS\",\"LibWS\":{\"Folder\":\"GridLib\",\"SWS\":\"GridLib.sws\"}}," +
                "{\"Type\":\"DLL\",\"DLL\":{\"Folder\":\"Bin\"}}," +
                "{\"Type\":\"LibWS\"}]}");

            // Name is the LibWS folder. Other component types, and a LibWS entry with no LibWS
            // object, give "".
            Assert.Equal(new[] { "GridLib", "", "" }, info.Components.Select(c => c.Name));
            Assert.Equal("Bin", info.Components[1].DLL.Folder);
        }
    }

}
