// Stand-in for the maker's logging library IXVEVO.Mobile.Shared, which can't be had. It holds only
// the members that src/Global.cs and src/ViewModel/Updater.cs call: a log that hands every entry to
// its listeners, a listener for System.Diagnostics.Trace and one for a size-limited log file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace IXVEVO.Mobile.Shared
{
    public enum Level
    {
        Verbose,
        Information,
        Warning,
        Error
    }

    public abstract class LogListener
    {
        protected LogListener(Level minLevel)
        {
            MinLevel = minLevel;
        }

        public Level MinLevel { get; protected set; }

        internal void Log(Level level, string message)
        {
            if (level >= MinLevel)
            {
                Write(level, message);
            }
        }

        protected abstract void Write(Level level, string message);
    }

    public class LogListenerTrace : LogListener
    {
        public LogListenerTrace(Level minLevel) : base(minLevel)
        {
        }

        protected override void Write(Level level, string message)
        {
            Trace.WriteLine(message, level.ToString());
        }
    }

    public class LogListenerFile : LogListener
    {
        private readonly string _path;
        private readonly long _maxSize = 1024 * 1024;

        /// <summary>
        /// Logs to fileName in a folder named keyName under the user's temp folder. The registry
        /// values minLevelValueName and maxSizeValueName under HKCU\Software\keyName, where present,
        /// override the minimum level and the file's largest size in bytes.
        /// </summary>
        public LogListenerFile(Level minLevel, string keyName, string minLevelValueName, string fileName,
            string maxSizeValueName) : base(minLevel)
        {
            string folder = Path.Combine(Path.GetTempPath(), keyName);
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, fileName);

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\" + keyName))
            {
                object value = key?.GetValue(minLevelValueName);
                if (value != null)
                {
                    MinLevel = (Level)Convert.ToInt32(value);
                }

                value = key?.GetValue(maxSizeValueName);
                if (value != null)
                {
                    _maxSize = Convert.ToInt64(value);
                }
            }
        }

        protected override void Write(Level level, string message)
        {
            if (File.Exists(_path) && new FileInfo(_path).Length > _maxSize)
            {
                File.Delete(_path);
            }

            File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
    }

    public class hpLog
    {
        public List<LogListener> Listeners { get; } = new List<LogListener>();

        public void Verbose(string format, params object[] args)
        {
            Write(Level.Verbose, string.Format(format, args));
        }

        public void Information(string format, params object[] args)
        {
            Write(Level.Information, string.Format(format, args));
        }

        public void Warning(string format, params object[] args)
        {
            Write(Level.Warning, string.Format(format, args));
        }

        public void Exception(Exception exception)
        {
            Write(Level.Error, exception.ToString());
        }

        private void Write(Level level, string message)
        {
            foreach (LogListener listener in Listeners)
            {
                listener.Log(level, message);
            }
        }
    }
}
