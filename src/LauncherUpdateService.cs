using System;
using System.IO.Compression;
using System.Net.Http;
using Newtonsoft.Json;

namespace BraleDex
{
    public class LauncherUpdateEventArgs : EventArgs
    {
        public LauncherUpdateInfo UpdateInfo { get; }

        public LauncherUpdateEventArgs(LauncherUpdateInfo updateInfo)
        {
            UpdateInfo = updateInfo;
        }
    }

    public class LauncherUpdateProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as passed; no range is enforced here, so listeners must not assume a bounded
        /// percentage.
        /// </summary>
        public int Progress { get; }
        public string Message { get; }

        public LauncherUpdateProgressEventArgs(int progress, string message)
        {
            Progress = progress;
            Message = message;
        }
    }

    public class LauncherUpdateErrorEventArgs : EventArgs
    {
        public string Message { get; }
        public Exception Exception { get; }

        /// <summary>
        /// Neither argument is checked, so Message or Exception may be null.
        /// </summary>
        public LauncherUpdateErrorEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }
    }
}
