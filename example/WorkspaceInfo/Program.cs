/*
 * Command-line tool that takes exactly one path, builds a DataFlexWorkspace from its absolute form
 * and, once that workspace reports Opened, prints its description, home path, DataFlex version and
 * install state, then its projects, libraries, table slots, packages and make path. Exit codes are
 * 2 for a wrong argument count, 1 for a workspace that did not open and 0 otherwise.
 */
using System;
using System.IO;
using DataFlex;

namespace WorkspaceInfo {

    /// <summary>
    /// Opens the .sws workspace file given on the command line and prints what the library read.
    /// </summary>
    class Program {
        static int Main(string[] args) {
            if (args.Length != 1) {
                Console.Error.WriteLine("usage: WorkspaceInfo <workspace.sws>");
                return 2;
            }

            // Path.GetFullPath resolves a relative argument against the current directory before
            // the workspace receives it.
            DataFlexWorkspace ws = new DataFlexWorkspace(Path.GetFullPath(args[0]));
            // Exit code 1 keeps a failed open apart from the usage error's 2.
            if (!ws.Opened) {
                Console.Error.WriteLine("Not a DataFlex workspace: " + args[0]);
                return 1;
            }

            Console.WriteLine("Description: " + ws.Description);
            Console.WriteLine("Home:        " + ws.WorkspaceHomePath());
            // The version is printed whether or not the install check succeeds.
            Console.WriteLine("DataFlex " + ws.dfVersion + (ws.GetDFSystemInfo().Installed ? " is installed" : " is not installed"));

            foreach (WorkspaceProject p in ws.Projects)
                Console.WriteLine("Project " + p.projectId + ": " + p.projectFile);
            // Each library carries its own workspace, so its open state is reported per library.
            foreach (WorkspaceLibrary lib in ws.Libraries)
                Console.WriteLine("Library " + lib.libraryId + ": " + lib.libraryPath + (lib.dfWorkspace.Opened ? " (opened)" : " (not opened)"));
            foreach (FileListSlot slot in ws.fileList.Entries)
                Console.WriteLine("Table " + slot.EntryNumber + ": " + slot.TableName + " (" + slot.FileName + ", " + slot.Description + ")");
            foreach (WorkspacePackage pkg in ws.PackagesConfig.Packages)
                Console.WriteLine("Package " + pkg.Name + " " + pkg.Version + ": " + pkg.Status);

            Console.WriteLine("Make path:   " + ws.CompilerMakePath);
            return 0;
        }
    }

}
