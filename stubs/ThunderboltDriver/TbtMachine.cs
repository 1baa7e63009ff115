// Stand-in for the machine's firmware, its Thunderbolt driver and its Thunderbolt host controllers,
// which only a real PC has. The folder named by the environment variable TBT_MACHINE_DIR is the
// machine: its system.ini holds Manufacturer, BoardID and DriverVersion lines (no DriverVersion line:
// the driver's version can't be read), and each <id>.nvm file is one host controller's flash memory.
// No such folder: the machine has no Thunderbolt.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace ThunderboltDriver
{
    public static class TbtMachine
    {
        /// <summary>How long the flash takes to write one block.</summary>
        private const int BlockWriteMilliseconds = 200;

        private static string Folder => Environment.GetEnvironmentVariable("TBT_MACHINE_DIR");

        public static bool HasThunderbolt => Folder != null && Directory.Exists(Folder);

        public static string Manufacturer => SystemValue("Manufacturer");

        public static string BoardID => SystemValue("BoardID");

        /// <summary>Null when the driver's version can't be read.</summary>
        public static string DriverVersion => SystemValue("DriverVersion");

        public static string[] ControllerIds()
        {
            return Directory.GetFiles(Folder, "*.nvm").Select(Path.GetFileNameWithoutExtension).OrderBy(id => id).ToArray();
        }

        public static byte[] ReadFlash(string id)
        {
            return File.ReadAllBytes(FlashPath(id));
        }

        public static void WriteFlash(string id, int offset, byte[] block)
        {
            using (FileStream flash = new FileStream(FlashPath(id), FileMode.Open, FileAccess.Write))
            {
                flash.Seek(offset, SeekOrigin.Begin);
                flash.Write(block, 0, block.Length);
            }
            Thread.Sleep(BlockWriteMilliseconds);
        }

        private static string FlashPath(string id) => Path.Combine(Folder, id + ".nvm");

        private static string SystemValue(string name)
        {
            return File.ReadAllLines(Path.Combine(Folder, "system.ini"))
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2 && pair[0].Trim() == name)
                .Select(pair => pair[1].Trim())
                .FirstOrDefault();
        }
    }
}
