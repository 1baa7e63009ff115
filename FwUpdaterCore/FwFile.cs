using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace FwUpdaterCore
{
    /// <summary>
    /// A firmware image file. Images and controller flash share one format: a first line that names
    /// the firmware version, such as "TBT-NVM 2.1", then the payload.
    /// </summary>
    public class FwFile
    {
        /// <param name="filePath">The image file, or null when none was found.</param>
        public FwFile(string filePath)
        {
            FilePath = filePath;
            if (File.Exists(filePath))
            {
                Data = File.ReadAllBytes(filePath);
                FwVersion = ReadVersion(Data);
            }
        }

        public string FilePath { get; }

        public string FwVersion { get; }

        public bool IsValid => FwVersion != null;

        internal byte[] Data { get; }

        /// <summary>
        /// The firmware version named by the header, or null when the data holds no valid header.
        /// </summary>
        internal static string ReadVersion(byte[] data)
        {
            int end = System.Array.IndexOf(data, (byte)'\n');
            if (end < 0)
            {
                return null;
            }

            Match header = Regex.Match(Encoding.ASCII.GetString(data, 0, end).TrimEnd('\r'), @"^TBT-NVM (\d+(\.\d+)*)$");
            return header.Success ? header.Groups[1].Value : null;
        }
    }
}
