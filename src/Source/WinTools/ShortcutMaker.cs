namespace TelmeVex.Source.WinTools
{
    public static class ShortcutMaker
    {
        /// <summary>
        /// Writes an Internet Shortcut (.url) to shortcutPath that opens targetPath with iconPath.
        /// </summary>
        public static void CreateShortcut(string shortcutPath, string targetPath, string iconPath)
        {
            File.WriteAllText(shortcutPath, "[InternetShortcut]\r\n" +
                "URL=" + new Uri(targetPath).AbsoluteUri + "\r\n" +
                "IconFile=" + iconPath + "\r\n" +
                "IconIndex=0\r\n");
        }
    }
}
