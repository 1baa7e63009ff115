using System;
using System.IO;
using Xunit;

// Every machine test points TBT_MACHINE_DIR at its own folder, so the tests must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThunderboltUpdaterHost.Tests
{
    /// <summary>
    /// Writes a stand-in machine to a temp folder and makes it the machine under test.
    /// </summary>
    internal static class TestMachine
    {
        public static string Create(string systemIni, params string[] controllerFlash)
        {
            string folder = Path.Combine(Path.GetTempPath(), "tbt-test-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "system.ini"), systemIni);
            for (int i = 0; i < controllerFlash.Length; i++)
            {
                File.WriteAllText(Path.Combine(folder, i + ".nvm"), controllerFlash[i]);
            }

            Environment.SetEnvironmentVariable("TBT_MACHINE_DIR", folder);
            return folder;
        }

        public const string GoodSystem = "Manufacturer=IXVEVO\nBoardID=8A7B\nDriverVersion=1.41.1193.0\n";
    }
}
