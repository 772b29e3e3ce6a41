/*
 * Reads a DataFlex filelist file into a list of slots. Open loads the whole file and checks that
 * its first 12 bytes decode to "filelist.cfg". It then splits the rest into 128-byte records, each
 * holding a 41-byte file name, a 33-byte description and a 32-byte table name at fixed offsets.
 * GetString trims each field at its first zero byte. Slots with an empty file name are dropped,
 * and each kept slot keeps its position as EntryNumber.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DataFlex {

    public class FileListSlot {
        public int EntryNumber { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public string TableName { get; set; }
    }

    public class DataFlexFilelist {
        public string filePath;
        public List<FileListSlot> Entries; 

        public DataFlexFilelist() {
        }

        public DataFlexFilelist(string filelistPath) {
            Open(filelistPath);
        }

        /// <summary>
        /// Decodes at most count bytes from start as UTF-8, stopping at the first zero byte.
        /// FindIndex searches to the end of the array, so a zero past the field makes it decode the
        /// full count, and so does no zero at all (-1 minus start is negative). For example, a
        /// 41-byte field holding "ORDERS" then a zero yields 6 bytes.
        /// </summary>
        static string GetString(byte[] bytes, int start, int count) {
            int nullCharIndex = Array.FindIndex(bytes, start, b => b == 0) - start;
            if (nullCharIndex >= 0 && nullCharIndex < count) {
                return System.Text.Encoding.UTF8.GetString(bytes, start, nullCharIndex);
            }
            else {
                return System.Text.Encoding.UTF8.GetString(bytes, start, count);
            }
        }

        public bool Open(string filelistPath) {

            try {
                // Entries is replaced before any check, so a failed Open leaves an empty list
                // rather than the previous contents.
                Entries = new List<FileListSlot>();

                if (!File.Exists(filelistPath)) return false;

                filePath = filelistPath;
                byte[] data = null;
                using (FileStream fs = File.Open(filelistPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    int fsLenInt = Convert.ToInt32(fs.Length);
                    data = new byte[fsLenInt];
                    fs.Read(data, 0, fsLenInt);
                }
                string header = GetString(data, 0, 12);
                if (!header.Equals("filelist.cfg")) return false;

                // The first 128 bytes are the header, and the integer division ignores a partial
                // trailing record; for example, a 1000-byte file gives (1000-128)/128 = 6 slots.
                int numEntries = (data.Length - 128)/128;

                for (int i = 0; i < numEntries; i++) {
                    string fileName = GetString(data, 128 + i * 128, 41);
                    string description = GetString(data, 128 + i * 128 + 41, 33);
                    string logicalName = GetString(data, 128 + i * 128 + 41 + 33, 32);
                    if (!String.IsNullOrEmpty(fileName)) {
                        // EntryNumber is the 1-based slot number, so numbering has gaps where
                        // empty slots were skipped.
                        Entries.Add(new FileListSlot() { EntryNumber = i+1, FileName = fileName, Description = description, TableName = logicalName });
                    }

                }

                return true;
            }
            catch (Exception e) {
                // Any read or decoding error reports failure and keeps whatever Entries were added
                // before it.
                return false;
            }

        }

    }

}
