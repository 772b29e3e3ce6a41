using System;
using System.Collections.Generic;
using System.IO;

namespace DataFlex {

    /// <summary>
    /// Reads and writes a Windows profile file (the .sws workspace file and the .ws config file) in
    /// plain managed code. Section and key names match without regard to case; a missing file,
    /// section or key reads as "". The file is read once, when the object is made.
    /// </summary>
    public class IniFile {
        string path;
        List<string> lines = new List<string>();

        public IniFile(string iniPath) {
            path = iniPath;
            if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path));
        }

        void Save() {
            File.WriteAllText(path, String.Join("\r\n", lines) + "\r\n");
        }

        static string KeyOf(string line) {
            return line.Substring(0, line.IndexOf('=')).Trim();
        }

        /// <summary>
        /// Returns the line numbers of the section's keys in file order; end is the line after the
        /// section's last non-blank line, or -1 when the section is missing.
        /// </summary>
        List<int> KeyLines(string section, out int end) {
            List<int> keys = new List<int>();
            bool inSection = false;
            end = -1;

            for (int i = 0; i < lines.Count; i++) {
                string t = lines[i].Trim();
                if (t.StartsWith("[") && t.EndsWith("]")) {
                    inSection = t.Substring(1, t.Length - 2).Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                    if (inSection) end = i + 1;
                }
                else if (inSection && t.Length > 0) {
                    end = i + 1;
                    if (t.IndexOf('=') > 0 && !t.StartsWith(";")) keys.Add(i);
                }
            }

            return keys;
        }

        int FindKey(string key, string section, out int end) {
            foreach (int i in KeyLines(section, out end)) {
                if (KeyOf(lines[i]).Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        public string Read(string key, string section) {
            int end;
            int i = FindKey(key, section, out end);
            if (i < 0) return "";
            return lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Replaces the key's value, or adds the key at the end of its section, or adds the section
        /// at the end of the file; every other line stays as it was.
        /// </summary>
        public void Write(string key, string value, string section) {
            int end;
            int i = FindKey(key, section, out end);
            string line = key + "=" + value;

            if (i >= 0) {
                lines[i] = line;
            }
            else if (end >= 0) {
                lines.Insert(end, line);
            }
            else {
                lines.Add("[" + section + "]");
                lines.Add(line);
            }

            Save();
        }

        public void DeleteKey(string key, string section) {
            int end;
            int i = FindKey(key, section, out end);
            if (i >= 0) {
                lines.RemoveAt(i);
                Save();
            }
        }

        public List<string> GetKeys(string section) {
            int end;
            return KeyLines(section, out end).ConvertAll(i => KeyOf(lines[i]));
        }

    }

}
