using System;
using System.Globalization;
using System.IO;

namespace JaldaTec.Loader
{
    /// <summary>
    /// Nhật ký JaldaTec: mỗi ngày một file <c>jaldatec-yyyyMMdd.log</c> trong
    /// <c>%LocalAppData%\JaldaTec\logs</c>. Ghi nối tiếp, an toàn giữa các luồng; lỗi ghi không bao giờ ném ra.
    /// </summary>
    public static class JaldaTecLog
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// DoNotVerify returns the path even when the folder does not exist yet.
        /// </summary>
        public static string LogDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "JaldaTec", "logs");

        /// <summary>
        /// Evaluated on every write against the local clock, so entries roll into a new file once
        /// the local date changes.
        /// </summary>
        public static string LogFile => Path.Combine(LogDirectory,
            "jaldatec-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message, Exception exception) =>
            Write("ERROR", message + (exception is null ? "" : Environment.NewLine + exception));

        private static void Write(string level, string message)
        {
            try
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                           + " [" + level + "] " + message + Environment.NewLine;
                // The lock orders appends from threads of this process only.
                lock (Gate)
                {
                    // Recreated on each write, so a log folder removed while the program runs
                    // comes back on the next entry.
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(LogFile, line);
                }
            }
            catch
            {
                // Nhật ký không được làm hỏng việc đang chạy.
            }
        }
    }
}
