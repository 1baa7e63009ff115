/*
 * Drives a full firmware update against a temporary machine folder, checking the written version,
 * the progress reports, and that a bad image leaves the flash untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FwUpdaterCore;
using Xunit;

namespace ThunderboltUpdaterHost.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Records reports synchronously, unlike Progress&lt;T&gt;, which posts them, so the list
        /// is complete when the await returns.
        /// </summary>
        private class ProgressRecorder : IProgress<uint>
        {
            public readonly List<uint> Reports = new List<uint>();

            public void Report(uint value) => Reports.Add(value);
        }

        private static HostController LoadFirstController()
        {
            // InitControllers must run before GetImageFile because it sets SystemID, which names
            // the image file.
            FwUpdateCoreAPI.CleanUp();
            FwUpdateCoreAPI.InitControllers(false);
            FwUpdateCoreAPI.LoadControllers();
            return FwUpdateCoreAPI.LoadedControllersList.First();
        }

        [Fact]
        public async Task UpdateWritesShippedImageAndReportsProgressTo100()
        {
            TestMachine.Create(TestMachine.GoodSystem, "TBT-NVM 2.0\n");
            HostController controller = LoadFirstController();
            FwFile image = FwUpdateCoreAPI.GetImageFile(controller);
            ProgressRecorder progress = new ProgressRecorder();

            // Each block takes at least 200 ms in TbtMachine.WriteFlash, so this test's run time
            // grows with the image size.
            await controller.UpdateFirmwareAsync(image.FilePath, true, progress);

            Assert.Equal(image.FwVersion, controller.Version);
            // More than one report requires the shipped image to be longer than 256 bytes.
            Assert.True(progress.Reports.Count > 1);
            Assert.Equal(100u, progress.Reports.Last());
        }

        [Fact]
        public async Task BadImageThrowsAndLeavesFlashAsItWas()
        {
            string folder = TestMachine.Create(TestMachine.GoodSystem, "TBT-NVM 2.0\n");
            HostController controller = LoadFirstController();
            string badImage = Path.GetTempFileName();
            File.WriteAllText(badImage, "not an image");

            await Assert.ThrowsAsync<InvalidDataException>(() => controller.UpdateFirmwareAsync(badImage, true, new ProgressRecorder()));

            // The image fails validation before any WriteFlash call, so the flash file still holds
            // its original text.
            Assert.Equal("TBT-NVM 2.0\n", File.ReadAllText(Path.Combine(folder, "0.nvm")));
        }
    }
}
