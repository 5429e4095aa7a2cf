using System;
using System.IO;
using System.Text;

namespace SheetMetalDxfExporter
{
    /// <summary>
    /// Appends time-stamped lines to flat2dxf.log in AppSettings.FolderPath. Safe from the export
    /// thread and the UI thread at once, and never throws: it is called inside catch blocks.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        public static string LogPath
        {
            get { return Path.Combine(AppSettings.FolderPath, "flat2dxf.log"); }
        }

        public static void Initialize()
        {
            try
            {
                Directory.CreateDirectory(AppSettings.FolderPath);
                WriteLine("---- flat2dxf " + typeof(Logger).Assembly.GetName().Version + " ----");
            }
            catch { }
        }

        public static void WriteLine(string message)
        {
            try
            {
                lock (Sync)
                {
                    File.AppendAllText(LogPath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
