using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace AT_Command.Utility
{
    static class WriteFile
    {
        /// <summary>
        /// Appends the entries, which carry their own line ends, to the day's log file, creating
        /// the file and its folder when needed.
        /// </summary>
        public static async Task WriteFileAsync(string path, List<string> lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter writer = new StreamWriter(path, true, Encoding.UTF8))
            {
                foreach (string line in lines)
                {
                    await writer.WriteAsync(line);
                }
            }
        }
    }
}
