using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FwUpdaterCore.Properties;
using ThunderboltDriver;

namespace FwUpdaterCore
{
    /// <summary>
    /// Checks the machine and finds its Thunderbolt host controllers and the firmware image for them.
    /// </summary>
    public static class FwUpdateCoreAPI
    {
        private const string Maker = "IXVEVO";

        /// <summary>The system board ID, set by InitControllers.</summary>
        public static string SystemID { get; private set; }

        /// <summary>Why the last LoadControllers failed.</summary>
        public static string LastError { get; private set; }

        public static IEnumerable<HostController> LoadedControllersList { get; private set; }

        /// <param name="skipBoardIdCheck">True accepts a board that no shipped image is for.</param>
        public static FWU_CORE_API_RESULT InitControllers(bool skipBoardIdCheck)
        {
            if (!TbtMachine.HasThunderbolt)
            {
                return FWU_CORE_API_RESULT.SUCCESS_NOTSUPPORT;
            }

            if (TbtMachine.Manufacturer != Maker)
            {
                return FWU_CORE_API_RESULT.SUCCESS_VALIDATION_FAIL;
            }

            SystemID = TbtMachine.BoardID;
            if (!skipBoardIdCheck && !File.Exists(ImagePath()))
            {
                return FWU_CORE_API_RESULT.SUCCESS_BOARDID_FAIL;
            }

            return FWU_CORE_API_RESULT.SUCCESS;
        }

        /// <summary>
        /// True when the installed driver is older than the minimum for this Windows, or its version
        /// can't be read; in that case both minimums come back empty.
        /// </summary>
        public static bool IsHostDriverVersionTooOld(out string minWin10ver, out string minWin7ver)
        {
            minWin10ver = "";
            minWin7ver = "";
            if (!Version.TryParse(TbtMachine.DriverVersion, out Version installed))
            {
                return true;
            }

            minWin10ver = Resources.MinimumRequiredWin10ThunderboltDeviceDriverVersion;
            minWin7ver = Resources.MinimumRequiredWin7ThunderboltDeviceDriverVersion;
            OperatingSystem os = Environment.OSVersion;
            bool windows7 = os.Platform == PlatformID.Win32NT && os.Version.Major == 6 && os.Version.Minor == 1;
            return installed < new Version(windows7 ? minWin7ver : minWin10ver);
        }

        public static FWU_CORE_API_RESULT LoadControllers()
        {
            try
            {
                LoadedControllersList = TbtMachine.ControllerIds().Select(id => new HostController(id)).ToList();
                if (LoadedControllersList.Any())
                {
                    return FWU_CORE_API_RESULT.SUCCESS;
                }

                LastError = "No Thunderbolt host controller was found.";
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }

            return FWU_CORE_API_RESULT.SUCCESS_NOTSUPPORT;
        }

        /// <summary>
        /// The image that ships with the utility for this board; its FilePath is null when there is none.
        /// </summary>
        public static FwFile GetImageFile(HostController controller)
        {
            string path = ImagePath();
            return new FwFile(File.Exists(path) ? path : null);
        }

        public static void CleanUp()
        {
            LoadedControllersList = null;
            LastError = null;
        }

        private static string ImagePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware", SystemID + ".bin");
        }
    }
}
