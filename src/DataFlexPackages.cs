/*
 * Declares the data shapes for package metadata and for the packages installed in a workspace.
 * dfPackageInfo describes a package with its DataFlex version range and a list of components. Each
 * component carries LibWS or DLL details, and its Type string selects which apply.
 * WorkspacePackage is one entry of a workspace's package list, with its status written to JSON as
 * a name rather than a number.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DataFlex {
    
    public class dfPackageInfoComponent_LibWS {
        public string File;
        public string Folder;
        public string SWS;
    }

    public class dfPackageInfoComponent_DLL {
        public string Folder;
    }

    [Serializable]
    [DataContract()]
    public class dfPackageInfoComponent {

        private string _type;

        [DataMember()]
        public string Type {
            get { return _type; }

            set { _type = value; }
        }

        /// <summary>
        /// Derived from Type: only a "LibWS" component with LibWS set yields a name, its Folder.
        /// Every other case, including an unknown or null Type, gives an empty string.
        /// </summary>
        [DataMember()]
        public string Name {
            get {
                switch (_type) {
                    case "LibWS":
                        if (LibWS != null)
                            return LibWS.Folder;
                        break;
                    case "DLL":
                        return "";
                    default:
                        return "";
                }

                return "";
            }
        }

        [DataMember()]
        public dfPackageInfoComponent_LibWS LibWS;

        [DataMember()]
        public dfPackageInfoComponent_DLL DLL;

    }

    [Serializable]
    [DataContract()]
    public class dfPackageInfo {
        [DataMember()]
        public Guid Id;
        [DataMember()]
        public string PackageId;
        [DataMember()]
        public string Name;
        [DataMember()]
        public string Version;
        [DataMember()]
        public string DFVersion;
        [DataMember()]
        public string DFVersionMin;
        [DataMember()]
        public string DFVersionMax;

        [DataMember()]
        public List<dfPackageInfoComponent> Components;

        /// <summary>
        /// Components starts empty, so code adding components need not create the list first.
        /// </summary>
        public dfPackageInfo() {
            Components = new List<dfPackageInfoComponent>();
        }
    }

    /// <summary>
    /// StringEnumConverter makes Json.NET write Status as names such as "Installed" and read them
    /// back the same way.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WorkspacePackageStatus {
        NotInstalled = 0, 
        Installed, 
        Downloaded
    }
    public class WorkspacePackage {
        public string PackageId { get; set; }
        public Guid PackageVersionId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public WorkspacePackageStatus Status { get; set; }
    }
}
