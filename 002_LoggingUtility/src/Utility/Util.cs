using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace LoggingUtility.Utility
{
    /// <summary>
    /// File, zip and process helpers of the log collection.
    /// </summary>
    internal static class Util
    {
        /// <summary>
        /// Splits a path into its folder and file name; a bare name has no folder, and an empty
        /// text gives two empty parts.
        /// </summary>
        public static void SplitFilePath(string text, out string folder, out string fileName)
        {
            folder = string.Empty;
            fileName = string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            folder = Path.GetDirectoryName(text) ?? string.Empty;
            fileName = Path.GetFileName(text);
        }

        public static bool DoesPathExist(string folder)
        {
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder);
        }

        public static bool IsZipFile(string name)
        {
            return !string.IsNullOrEmpty(name) && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the lines to the file, replacing what it held.
        /// </summary>
        public static void WriteLog(string path, List<string> lines)
        {
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Adds each file to the zip, creating it if needed, as folderInZip/name; a folder given
        /// with backslashes becomes a nested zip folder. An entry of the same name is replaced.
        /// </summary>
        public static void ZipFiles(List<string> files, string zipPath, string folderInZip)
        {
            string folder = folderInZip.Replace('\\', '/').Trim('/');
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Update))
            {
                foreach (string file in files)
                {
                    string entryName = folder + "/" + Path.GetFileName(file);
                    zip.Entries.Where(e => e.FullName == entryName).ToList().ForEach(e => e.Delete());
                    zip.CreateEntryFromFile(file, entryName);
                }
            }
        }

        /// <summary>
        /// Runs the program, waits for it to end and returns the lines it wrote.
        /// </summary>
        public static List<string> executeCmd(string exe, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output + error.Result).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            }
        }
    }
}
