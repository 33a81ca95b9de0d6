using System;
using System.IO;


namespace CaptureMe.Utilities
{
    public enum LogLevel
    {
        Info, Debug, Error
    }

    public class LogManager
    {
        public static LogManager Current { get { return Instance; } }
        private static LogManager Instance = new LogManager();

        private static readonly string LogFolderString = AppDomain.CurrentDomain.BaseDirectory + @"\log";
        private static readonly string LogFileString = LogFolderString + @"\log.txt";

        private LogManager()
        {
        }

        private void CheckExist()
        {
            if (!Directory.Exists(LogFolderString))
            {
                Directory.CreateDirectory(LogFolderString);
            }
            if (!File.Exists(LogFileString))
            {
                File.Create(LogFileString).Close();
            }
        }

        public void Log(LogLevel level, string message, params object[] formats)
        {
            string text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " [" + level.ToString() + "] " + string.Format(message, formats);
            try
            {
                CheckExist();
                using (var writer = new StreamWriter(LogFileString, true))
                {
                    writer.WriteLine(text);
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine(ex);
#endif
            }
        }
    }
}
