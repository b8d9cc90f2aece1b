using System.Management;
using System.Text;

namespace TelmeVex.Source.WinTools
{
    public static class HWInfo
    {
        /// <summary>
        /// The graphics card's name as the hex of its UTF-8 bytes, so that it passes as one -D
        /// value; an empty string where there is no WMI.
        /// </summary>
        public static string GetGPUHex()
        {
            if (!OperatingSystem.IsWindows())
                return "";
            try
            {
                using ManagementObjectSearcher searcher = new("SELECT Name FROM Win32_VideoController");
                foreach (ManagementBaseObject card in searcher.Get())
                    return Convert.ToHexString(Encoding.UTF8.GetBytes(card["Name"]?.ToString() ?? ""));
            }
            catch (Exception e)
            {
                Program.LogWritter?.WriteLine("No graphics card info: " + e.Message);
            }
            return "";
        }
    }
}
