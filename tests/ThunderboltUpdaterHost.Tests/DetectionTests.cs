/*
 * Runs machine detection, driver checks, controller loading and image lookup against temporary
 * machine folders made by TestMachine.Create.
 */
using System;
using System.IO;
using System.Linq;
using FwUpdaterCore;
using FwUpdaterCore.Properties;
using Xunit;

namespace ThunderboltUpdaterHost.Tests
{
    public class DetectionTests
    {
        public DetectionTests()
        {
            // The API keeps its state in static members, and xUnit builds a new instance for each
            // test, so this clears the controller list and error left by earlier tests.
            FwUpdateCoreAPI.CleanUp();
        }

        [Fact]
        public void DetectsControllersAndShippedImageOnGoodMachine()
        {
            // Controller ids are ordered, so 0.nvm comes first and the versions return as "2.0"
            // then "1.8".
            TestMachine.Create(TestMachine.GoodSystem, "TBT-NVM 2.0\n", "TBT-NVM 1.8\npayload");

            Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.InitControllers(false));
            Assert.Equal("8A7B", FwUpdateCoreAPI.SystemID);
            // Passes only if the minimum driver version for the running Windows is at most
            // GoodSystem's 1.41.1193.0.
            Assert.False(FwUpdateCoreAPI.IsHostDriverVersionTooOld(out _, out _));
            Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.LoadControllers());
            Assert.Equal(new[] { "2.0", "1.8" }, FwUpdateCoreAPI.LoadedControllersList.Select(c => c.Version));

            // Expects a Firmware/8A7B.bin under the application base folder whose header reads
            // "TBT-NVM 2.1".
            FwFile image = FwUpdateCoreAPI.GetImageFile(FwUpdateCoreAPI.LoadedControllersList.First());
            Assert.True(image.IsValid);
            Assert.Equal("2.1", image.FwVersion);
        }

        [Fact]
        public void MachineCheckRefusesOtherMakersBoardsAndNoThunderbolt()
        {
            TestMachine.Create("Manufacturer=Other\nBoardID=8A7B\n");
            // Fails on Manufacturer before BoardID is read.
            Assert.Equal(FWU_CORE_API_RESULT.SUCCESS_VALIDATION_FAIL, FwUpdateCoreAPI.InitControllers(false));

            TestMachine.Create("Manufacturer=IXVEVO\nBoardID=0000\n");
            Assert.Equal(FWU_CORE_API_RESULT.SUCCESS_BOARDID_FAIL, FwUpdateCoreAPI.InitControllers(false));
            // SystemID is set before the image check, so a failed board check still records it.
            Assert.Equal("0000", FwUpdateCoreAPI.SystemID);
            // Skipping the check accepts board 0000, which has no image.
            Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.InitControllers(true));

            // A folder that was never created, so HasThunderbolt is false.
            Environment.SetEnvironmentVariable("TBT_MACHINE_DIR", Path.Combine(Path.GetTempPath(), "tbt-none-" + Guid.NewGuid()));
            Assert.Equal(FWU_CORE_API_RESULT.SUCCESS_NOTSUPPORT, FwUpdateCoreAPI.InitControllers(false));
        }

        [Fact]
        public void DriverTooOldGivesMinimumsAndUnknownGivesNone()
        {
            TestMachine.Create("Manufacturer=IXVEVO\nBoardID=8A7B\nDriverVersion=1.41.1000.0\n");
            Assert.True(FwUpdateCoreAPI.IsHostDriverVersionTooOld(out string minWin10ver, out string minWin7ver));
            Assert.Equal(Resources.MinimumRequiredWin10ThunderboltDeviceDriverVersion, minWin10ver);
            Assert.Equal(Resources.MinimumRequiredWin7ThunderboltDeviceDriverVersion, minWin7ver);

            // Without a DriverVersion line the version is null, TryParse fails, and both minimums
            // stay empty.
            TestMachine.Create("Manufacturer=IXVEVO\nBoardID=8A7B\n");
            Assert.True(FwUpdateCoreAPI.IsHostDriverVersionTooOld(out minWin10ver, out minWin7ver));
            Assert.Equal("", minWin10ver);
            Assert.Equal("", minWin7ver);
        }

        [Fact]
        public void LoadControllersFailsWithReasonWhenNoneOrMachineGone()
        {
            string folder = TestMachine.Create(TestMachine.GoodSystem);
            // No .nvm files gives an empty list, so LoadControllers sets the "not found" message.
            Assert.NotEqual(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.LoadControllers());
            Assert.False(string.IsNullOrEmpty(FwUpdateCoreAPI.LastError));

            // Clears LastError so the second assert proves a new message was set.
            FwUpdateCoreAPI.CleanUp();
            Directory.Delete(folder, true);
            // Directory.GetFiles on the deleted folder throws, and the exception's message becomes
            // LastError.
            Assert.NotEqual(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.LoadControllers());
            Assert.False(string.IsNullOrEmpty(FwUpdateCoreAPI.LastError));
        }

        [Fact]
        public void FlashWithoutValidHeaderThrowsOnVersion()
        {
            TestMachine.Create(TestMachine.GoodSystem, "garbage\n");
            // Loading reads no flash, so a bad header only shows up when Version is read.
            Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.LoadControllers());
            Assert.Throws<InvalidDataException>(() => FwUpdateCoreAPI.LoadedControllersList.First().Version);
        }

        [Fact]
        public void MissingOrBadImageIsNotValid()
        {
            TestMachine.Create("Manufacturer=IXVEVO\nBoardID=0000\n", "TBT-NVM 2.0\n");
            FwUpdateCoreAPI.InitControllers(true);
            FwUpdateCoreAPI.LoadControllers();
            FwFile missing = FwUpdateCoreAPI.GetImageFile(FwUpdateCoreAPI.LoadedControllersList.First());
            // GetImageFile passes null, so File.Exists fails and neither Data nor FwVersion is
            // set.
            Assert.Null(missing.FilePath);
            Assert.False(missing.IsValid);

            string badPath = Path.GetTempFileName();
            // "TBT-NVM" without a number does not match the header pattern.
            File.WriteAllText(badPath, "TBT-NVM\nno version\n");
            Assert.False(new FwFile(badPath).IsValid);
        }
    }
}
