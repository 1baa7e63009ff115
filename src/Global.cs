/*
 * Holds process-wide application identity and logging. A static constructor creates the shared log
 * and writes a startup banner before any member is first used, so the first access to Log,
 * UpdaterUtilityName or AppNameAndVersion triggers both steps. The utility name comes from the
 * assembly's description attribute, with a built-in fallback, and the version text adds the
 * executing assembly's version to that name.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using IXVEVO.Mobile.Shared;
using FwUpdaterCore;
using System.Windows;

namespace ThunderboltUpdaterHost
{
    internal class Global
    {
        #region Private Members

        #endregion

        #region Constructor

        /// <summary>
        /// Runs once per process. Logging is set up first because LogStartupInfo writes through Log
        /// and would hit a null reference if the order were swapped.
        /// </summary>
        static Global()
        {
            InitializeLogging();
            LogStartupInfo();
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Assigned only by InitializeLogging; the private setter keeps callers from replacing the
        /// shared log.
        /// </summary>
        public static hpLog Log { get; private set; }

        public static String UpdaterUtilityName
        {
            get
            {
                AssemblyDescriptionAttribute adAttr = Assembly.GetExecutingAssembly().GetCustomAttributes(
                    typeof(AssemblyDescriptionAttribute), false)
                    .OfType<AssemblyDescriptionAttribute>().FirstOrDefault();

                return (adAttr != null) ? adAttr.Description : "IXVEVO Thunderbolt\u2122 Host Firmware Update Utility";
            }
        }

        public static String AppNameAndVersion
        {
            get
            {
                String currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                return String.Format("{0} {1}", UpdaterUtilityName, currentVersion);
            }
        }

        #endregion

        #region Private Functions

        static private void InitializeLogging()
        {
            // Adds two listeners: trace output from verbose level up, and a file log from
            // information level up. The file listener's remaining arguments are passed through as
            // given.
            Log = new hpLog();

            // Listener for Debug Output
            Log.Listeners.Add(new LogListenerTrace(Level.Verbose));

            // Listener for File Output
            Log.Listeners.Add(new LogListenerFile(Level.Information, "IXVEVO Thunderbolt Updater", "MinLogLevel",
                "ThunderboltUpdaterHost.log", "MaxLogSize"));
        }

        /// <summary>
        /// Log update file version
        /// </summary>
        static private void LogStartupInfo()
        {
            // The file version and timestamp are read from the executing assembly's location, so
            // they describe the binary that is actually running.
            Assembly asm = Assembly.GetExecutingAssembly();
            Log.Information("---------------------------------------------------------------------------------------------------");
            Log.Information("Assembly Location  : {0}", asm.Location);
            Log.Information("Assembly Version   : {0}", asm.GetName().Version);
            Log.Information("File Version       : {0}", System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location).FileVersion);
            Log.Information("Assembly Timestamp : {0}", new FileInfo(asm.Location).LastWriteTime);
            Log.Information("---------------------------------------------------------------------------------------------------");
        }

        #endregion
    }
}
