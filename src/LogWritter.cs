/*
 * Appends timestamped text to bootstrap.log in the installation directory. The file is opened and
 * closed on every write, so no handle is held between calls, and write errors are printed to the
 * console and otherwise ignored.
 */
using TelmeVex.DataModel;

namespace TelmeVex
{
    public class LogWritter : TextWriter
    {
        string LogFilePath;
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
        public LogWritter()
        {
            LogFilePath = GetLogFilePath();
        }

        /// <summary>
        /// The path is fixed when the writer is built, so call this after the installation
        /// directory changes.
        /// </summary>
        public void UpdateLogFilePath()
        {
            LogFilePath = GetLogFilePath();
        }

        public static string GetLogFilePath()
        {
            return Path.Combine(CrystalEnv.GetInstallationDir(), "bootstrap.log");
        }

        public override void WriteLine(string strLog)
        {
            if (strLog == null) return;
            // The timestamp is added in Write, so each WriteLine yields one stamped line ending in
            // CRLF. A direct Write call gets its own stamp too.
            Write(strLog + "\r\n");
        }

        public override void Write(string strLog)
        {
            if (strLog == null) return;

            // This uses local time, formatted with the current culture's short date and long time
            // patterns.
            string timestampedLog = "[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] " + strLog;
            try
            {
                FileInfo f = new(LogFilePath);
                FileStream? fs;
                if (!f.Exists)
                {
                    fs = f.Create(); //若不存在就建立该日志文件
                }
                else
                {
                    fs = new FileStream(LogFilePath, FileMode.Append);
                }

                using StreamWriter sw = new(fs);
                sw.Write(timestampedLog);
                sw.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("LOGWRITTER ERROR!!! " + e.Message + "\n" + e.StackTrace);
            }
        }

    }
}
