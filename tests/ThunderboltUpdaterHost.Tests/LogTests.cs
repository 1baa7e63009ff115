/*
 * Checks that Global.Log writes to a file under the temp folder, with a startup header holding the
 * assembly version, and filters out Verbose entries.
 */
using System;
using System.IO;
using Xunit;

namespace ThunderboltUpdaterHost.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogFileHoldsStartupHeaderAndInformationButNotVerbose()
        {
            // Unique text keeps entries from earlier runs in the appended file from satisfying the
            // asserts.
            string information = "information " + Guid.NewGuid();
            string verbose = "verbose " + Guid.NewGuid();

            Global.Log.Information("{0}", information);
            Global.Log.Verbose("{0}", verbose);

            string log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "IXVEVO Thunderbolt Updater", "ThunderboltUpdaterHost.log"));
            Assert.Contains("Assembly Version   : " + typeof(Global).Assembly.GetName().Version, log);
            Assert.Contains(information, log);
            Assert.DoesNotContain(verbose, log);
        }
    }
}
