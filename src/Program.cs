/*
 * Starts the bundled Node.js server as a hidden child process after three best-effort housekeeping
 * steps. Main first records the install folder and a fixed version string under the current user's
 * registry hive. It then refreshes the desktop shortcut and deletes leftover executables and
 * update files from the install folder, and each of these steps swallows its own errors so none
 * can stop the launch. Next it picks runtime\node.exe, falling back to a Program Files Node.js
 * install, and starts server.js with every launcher argument re-quoted by QuoteArgument. The
 * launcher does not wait for the child and ends right after starting it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace YouTubeAutomationPro
{
    static class Program
    {
        // AppUserModelID riêng của ứng dụng trên taskbar
        private const string APP_USER_MODEL_ID = "vn.mivatix.youtube";

        [System.Runtime.InteropServices.DllImport("shell32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string AppID);
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        [STAThread]
        static void Main(string[] args)
        {
            // The ID is set before any window or shortcut work so the process is grouped on the
            // taskbar under its own identity, and the empty catch lets the launch go on if the
            // call cannot be made.
            try { SetCurrentProcessExplicitAppUserModelID(APP_USER_MODEL_ID); } catch { }
            // BaseDirectory normally ends with a separator, so trimming keeps the registry value,
            // paths and APP_DIR free of it, for example C:\App\ becomes C:\App.
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string exePath = Assembly.GetExecutingAssembly().Location;
            
            // Ghi thông tin cài đặt vào registry
            SaveInstallRegistry(appDir);
            
            // Tạo/làm mới shortcut trên Desktop
            EnsureDesktopShortcut(appDir, exePath);

            // Dọn dẹp File Legacy
            CleanupLegacyFiles(appDir, exePath);

            // Tìm Node Runtime
            string nodeExe = Path.Combine(appDir, "runtime", "node.exe");
            // The fallback is tried only when the bundled runtime is absent, and if neither exists
            // nodeExe keeps the bundled path so the check below fails.
            if (!File.Exists(nodeExe))
            {
                // Thử tìm trong ProgramFiles nếu nằm ở thư mục khác (dev environment)
                string globalNode = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");
                if (File.Exists(globalNode))
                    nodeExe = globalNode;
            }

            string serverJs = Path.Combine(appDir, "server.js");

            if (!File.Exists(nodeExe) || !File.Exists(serverJs))
            {
                MessageBox.Show(
                    "Không tìm thấy thành phần hệ thống (runtime/node.exe hoặc server.js).\n" +
                    "Vui lòng chạy lại bộ cài đặt YouTubeAutomationPro Setup.",
                    "YouTube Automation Pro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                // Returning here means nothing is started and only the message is shown.
                return;
            }

            try
            {
                string extraArgs = "";
                if (args != null && args.Length > 0)
                {
                    foreach (string arg in args)
                    {
                        // Each argument gets a leading space and is quoted, so an argument such as
                        // a b reaches the server as one argument rather than two.
                        extraArgs += " " + QuoteArgument(arg);
                    }
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = nodeExe;
                // The script path is quoted so an install folder with spaces stays one argument,
                // and because it comes first the extra arguments go to the script rather than to
                // node itself.
                psi.Arguments = "\"" + serverJs + "\"" + extraArgs;
                psi.WorkingDirectory = appDir;
                // UseShellExecute must be false for EnvironmentVariables to be applied and for
                // CreateNoWindow to take effect.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The child inherits the launcher's environment with these two values added.
                psi.EnvironmentVariables["APP_DIR"] = appDir;
                psi.EnvironmentVariables["APP_EXE"] = exePath;
                
                // The returned Process is not kept, so the server keeps running after the launcher
                // exits.
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Lỗi khởi động ứng dụng: " + ex.Message,
                    "YouTube Automation Pro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Quotes by the Windows command-line rule that backslashes are literal unless they come
        /// before a quote. For example, a\"b turns into "a\\\"b", which parses back to a\"b, and
        /// ab\ turns into "ab\\", which parses back to ab\.
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            // A null argument is treated as empty and becomes "", so it is passed on as an empty
            // argument and not dropped.
            foreach (char c in arg ?? "")
            {
                if (c == '\\')
                {
                    // Backslashes are held back because how many to write depends on the character
                    // that follows them.
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private static void SaveInstallRegistry(string appDir)
        {
            try
            {
                // CreateSubKey opens the key or creates it, and because it runs on every launch
                // InstallDir follows the folder if it has been moved.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\mivatix\youtube"))
                {
                    if (key != null)
                    {
                        key.SetValue("InstallDir", appDir);
                        key.SetValue("Version", "v2.9.48");
                    }
                }
            }
            catch { }
        }

        private static void CleanupLegacyFiles(string appDir, string exePath)
        {
            try
            {
                // Only top-level files of the install folder are scanned, and subfolders such as
                // runtime are left alone.
                string[] files = Directory.GetFiles(appDir);
                foreach (string f in files)
                {
                    string fileName = Path.GetFileName(f);
                    string lowerFile = fileName.ToLowerInvariant();

                    // Không xóa chính launcher đang chạy
                    if (lowerFile == "youtubeautomationpro.exe" || string.Equals(f, exePath, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Xác định tệp cũ/thừa
                    bool isLegacyExe = (lowerFile.EndsWith(".exe") && (
                        lowerFile.Contains("_v") || 
                        lowerFile.Contains("-v") || 
                        lowerFile.Contains("_update") || 
                        lowerFile.Contains("-update") || 
                        lowerFile.Contains("setup") || 
                        lowerFile.StartsWith("update_") || 
                        lowerFile.StartsWith("youtubeautomationpro_") || 
                        lowerFile.StartsWith("mivatix.vn_youtube") ||
                        lowerFile == "launcher.exe" ||
                        lowerFile == "youtubeautomationpro_gui.exe"
                    ));

                    // These names are deleted whatever their extension, so .old and .tmp files go
                    // as well.
                    bool isLegacyTmp = (
                        lowerFile.EndsWith(".old") || 
                        lowerFile.EndsWith(".tmp") || 
                        lowerFile.StartsWith("youtubeautomationpro_update_") || 
                        lowerFile == "update_and_restart.bat" || 
                        lowerFile == "run_updater.vbs" ||
                        lowerFile == "update_splash.hta"
                    );

                    if (isLegacyExe || isLegacyTmp)
                    {
                        try
                        {
                            // Clearing attributes lets read-only files be deleted, and the
                            // per-file catch means a locked file does not stop the rest of the
                            // loop.
                            File.SetAttributes(f, FileAttributes.Normal);
                            File.Delete(f);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static void EnsureDesktopShortcut(string appDir, string exePath)
        {
            try
            {
                // Đưa bản sao ICO cố định và versioned ra %LocalAppData%\aitudonghoa\youtube
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string icoDir = Path.Combine(localAppData, "mivatix", "youtube");
                Directory.CreateDirectory(icoDir);
                
                // The icon is copied only once per versioned name into a per-user folder, and if
                // no copy exists the executable's own icon is used instead.
                string shortcutIco = Path.Combine(icoDir, "youtube_icon_v2.9.48.ico");
                string srcIco = Path.Combine(appDir, "icon.ico");
                if (File.Exists(srcIco) && !File.Exists(shortcutIco))
                {
                    File.Copy(srcIco, shortcutIco, true);
                }
                
                if (!File.Exists(shortcutIco))
                    shortcutIco = exePath;

                string desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcutPath = Path.Combine(desktopFolder, "YouTube Automation Pro.lnk");

                bool needsCreate = !File.Exists(shortcutPath);
                
                // If WScript.Shell is not registered, the shortcut step is skipped quietly.
                Type type = Type.GetTypeFromProgID("WScript.Shell");
                if (type == null) return;

                dynamic shell = Activator.CreateInstance(type);
                // CreateShortcut loads an existing .lnk when there is one, so reading TargetPath
                // tells whether it already points at this executable.
                dynamic shortcut = shell.CreateShortcut(shortcutPath);

                string currentTarget = "";
                try { currentTarget = (string)shortcut.TargetPath; } catch { }

                // The shortcut is rewritten only when it is missing, has no target or points
                // elsewhere, for example after the install folder has moved.
                if (string.IsNullOrEmpty(currentTarget) || !string.Equals(currentTarget, exePath, StringComparison.OrdinalIgnoreCase))
                {
                    needsCreate = true;
                }

                if (needsCreate)
                {
                    shortcut.TargetPath = exePath;
                    shortcut.WorkingDirectory = appDir;
                    // The ",0" suffix selects the first icon in the file.
                    shortcut.IconLocation = shortcutIco + ",0";
                    shortcut.Description = "YouTube Automation Pro - mivatix.vn";
                    shortcut.Save();

                    // Báo cho Windows Explorer cập nhật thư mục Desktop (xóa cache icon cũ)
                    try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
                }
            }
            catch { }
        }
    }
}
