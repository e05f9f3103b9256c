/*
 * Connects the program to the Windows shell. It writes per-user file associations for .md and
 * .markdown, refreshes them when a newer executable runs, and lets a second launch hand a file to
 * a running instance. That instance is found through EnumWindows as the first top-level window
 * carrying a property named by Identity. FocusExistingWindow only brings that window forward.
 * ForwardOpen first requires identical file versions, then sends the path in a WM_COPYDATA message
 * tagged with MessageTag.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Inklet {
    public static class ShellIntegration {
        public const string ApplicationName = "Inklet 墨点";
        public const string ProgId = "Inklet.Markdown";
        public const string DocumentIconName = "Markdown.ico";
        /// <summary>
        /// WM_COPYDATA, the message ForwardOpen sends and InkletWindow accepts.
        /// </summary>
        public const int CopyDataMessage = 74;
        /// <summary>
        /// Sent as CopyData.Tag on every message ForwardOpen sends.
        /// </summary>
        public static readonly IntPtr MessageTag = new IntPtr(0x00494E4B);

        [StructLayout(LayoutKind.Sequential)]
        public struct CopyData {
            public IntPtr Tag;
            public int Length;
            public IntPtr Data;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumerateWindow callback, IntPtr argument);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetProp(IntPtr window, string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetProp(IntPtr window, string name, IntPtr value);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr RemoveProp(IntPtr window, string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr sender, ref CopyData data,
            uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(uint processId);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        private delegate bool EnumerateWindow(IntPtr window, IntPtr argument);

        /// <summary>
        /// The hash is taken of the upper-cased full path, so different spellings of one profile
        /// folder give the same 16-character prefix and the same identity.
        /// </summary>
        public static string Identity(string profile) { return "Inklet-" + FileStore.TextHash(Path.GetFullPath(profile).ToUpperInvariant()).Substring(0, 16); }

        /// <summary>
        /// Enumeration stops at the first window whose identity property is non-zero; returns false
        /// if none matches. AllowSetForegroundWindow lets that window's process take focus. A
        /// minimized window is restored with ShowWindow command 9 (SW_RESTORE) before it is brought
        /// forward.
        /// </summary>
        public static bool FocusExistingWindow(string identity)
        {
            IntPtr target = IntPtr.Zero;
            EnumWindows((window, argument) =>
            {
                if (GetProp(window, identity) == IntPtr.Zero) return true;
                target = window;
                return false;
            }, IntPtr.Zero);
            if (target == IntPtr.Zero) return false;
            uint process;
            GetWindowThreadProcessId(target, out process);
            AllowSetForegroundWindow(process);
            if (IsIconic(target)) ShowWindow(target, 9);
            SetForegroundWindow(target);
            return true;
        }

        public static bool CanForwardVersion(string running, string requested) {
            Version runningVersion, requestedVersion;
            return Version.TryParse(running, out runningVersion) && Version.TryParse(requested, out requestedVersion) &&
                runningVersion == requestedVersion;
        }
        /// <summary>
        /// The current version must parse. A null or unparsable previous version allows the
        /// upgrade; otherwise current must be at least previous, so 1.9 replacing 2.0 is refused.
        /// </summary>
        public static bool CanUpgradeRegistration(string previous, string current) {
            Version previousVersion, currentVersion;
            return Version.TryParse(current, out currentVersion) &&
                (!Version.TryParse(previous, out previousVersion) || currentVersion >= previousVersion);
        }

        /// <summary>
        /// Only refreshes an existing registration. It takes the quoted executable path from the
        /// open command, so "C:\Apps\Inklet.exe" "%1" yields C:\Apps\Inklet.exe. It returns false
        /// when the key, the leading quote or a non-empty path is missing. It calls Register and
        /// returns true only if the version check passes and either the executable path or the
        /// DefaultIcon value differs.
        /// </summary>
        public static bool RefreshRegistration(RegistryKey userRoot, string executable) {
            string command;
            using (RegistryKey key = userRoot.OpenSubKey("Software\\Classes\\Inklet.Markdown\\shell\\open\\command")) {
                if (key == null) return false;
                command = key.GetValue("") as string;
            }
            if (string.IsNullOrEmpty(command) || command[0] != '"') return false;
            int close = command.IndexOf('"', 1);
            if (close < 2) return false;
            string registered = command.Substring(1, close - 1);
            // A registered executable that no longer exists gives a null previous version, which
            // CanUpgradeRegistration accepts.
            string previous = File.Exists(registered) ? FileVersionInfo.GetVersionInfo(registered).FileVersion : null;
            executable = Path.GetFullPath(executable);
            if (!CanUpgradeRegistration(previous, FileVersionInfo.GetVersionInfo(executable).FileVersion)) return false;
            // Built the same way Register writes DefaultIcon, so the comparison below matches once
            // Register has run for this executable.
            string icon = "\"" + Path.Combine(Path.GetDirectoryName(executable), DocumentIconName) + "\",0";
            using (RegistryKey progId = userRoot.OpenSubKey("Software\\Classes\\Inklet.Markdown\\DefaultIcon")) {
                if (string.Equals(registered, executable, StringComparison.OrdinalIgnoreCase) &&
                    progId != null && string.Equals(progId.GetValue("") as string, icon, StringComparison.OrdinalIgnoreCase)) return false;
            }
            Register(userRoot, executable);
            return true;
        }

        /// <summary>
        /// Returns false without sending in four cases: no window has the identity property, the
        /// target's main-module file version differs from this assembly's, that version cannot be
        /// read, or the path exceeds 32000 characters. Success needs SendMessageTimeout to complete
        /// and the receiver to reply 1.
        /// </summary>
        public static bool ForwardOpen(string identity, string path) {
            IntPtr target = IntPtr.Zero;
            EnumWindows((window, argument) =>
            {
                if (GetProp(window, identity) == IntPtr.Zero) return true;
                target = window;
                return false;
            }, IntPtr.Zero);
            if (target == IntPtr.Zero) return false;
            uint targetProcess;
            GetWindowThreadProcessId(target, out targetProcess);
            try {
                // GetProcessById throws ArgumentException if the process has exited, and reading
                // MainModule can throw Win32Exception or InvalidOperationException. Each of these
                // ends forwarding with false.
                using (Process process = Process.GetProcessById((int)targetProcess)) {
                    if (!CanForwardVersion(process.MainModule.FileVersionInfo.FileVersion,
                            FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion)) return false;
                }
            }
            catch (Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (ArgumentException) { return false; }
            AllowSetForegroundWindow(targetProcess);
            string value = path ?? "";
            if (value.Length > 32000) return false;
            IntPtr memory = Marshal.StringToHGlobalUni(value);
            try {
                // Length counts UTF-16 bytes including the terminating null that
                // StringToHGlobalUni adds, so a 10-character path sends 22 bytes.
                CopyData data = new CopyData { Tag = MessageTag, Length = (value.Length + 1) * 2, Data = memory };
                IntPtr reply;
                // Flag 0x0002 is SMTO_ABORTIFHUNG and the timeout is 3000 ms, so a hung instance
                // yields false instead of blocking.
                return SendMessageTimeout(target, CopyDataMessage, IntPtr.Zero, ref data, 0x0002, 3000, out reply) != IntPtr.Zero &&
                    reply == new IntPtr(1);
            }
            finally { Marshal.FreeHGlobal(memory); }
        }

        /// <summary>
        /// Both file checks run before any registry write, so a missing executable or Markdown.ico
        /// throws and leaves the registry unchanged. The ProgId's DefaultIcon points at
        /// Markdown.ico, while the Capabilities icon uses the executable's first icon.
        /// </summary>
        public static void Register(RegistryKey userRoot, string executable) {
            executable = Path.GetFullPath(executable);
            if (!File.Exists(executable)) throw new FileNotFoundException("找不到 Inklet 程序，请先解压完整便携包。", executable);
            string icon = Path.Combine(Path.GetDirectoryName(executable), DocumentIconName);
            if (!File.Exists(icon)) throw new FileNotFoundException("Markdown 文档图标缺失，请先解压完整便携包。", icon);
            string command = "\"" + executable + "\" \"%1\"";
            string iconValue = "\"" + executable + "\",0";
            using (RegistryKey progId = userRoot.CreateSubKey("Software\\Classes\\" + ProgId)) {
                progId.SetValue("", "Markdown 文档");
                progId.SetValue("FriendlyTypeName", "Markdown 文档");
                using (RegistryKey icons = progId.CreateSubKey("DefaultIcon")) icons.SetValue("", "\"" + icon + "\",0");
                using (RegistryKey shell = progId.CreateSubKey("shell\\open\\command")) shell.SetValue("", command);
            }
            using (RegistryKey application = userRoot.CreateSubKey("Software\\Classes\\Applications\\Inklet.exe")) {
                application.SetValue("FriendlyAppName", ApplicationName);
                using (RegistryKey shell = application.CreateSubKey("shell\\open\\command")) shell.SetValue("", command);
                using (RegistryKey supported = application.CreateSubKey("SupportedTypes")) {
                    supported.SetValue(".md", "");
                    supported.SetValue(".markdown", "");
                }
            }
            using (RegistryKey capabilities = userRoot.CreateSubKey("Software\\Inklet\\Capabilities")) {
                capabilities.SetValue("ApplicationName", ApplicationName);
                capabilities.SetValue("ApplicationDescription", "本地 Markdown 编辑与阅读");
                capabilities.SetValue("ApplicationIcon", iconValue);
                using (RegistryKey associations = capabilities.CreateSubKey("FileAssociations")) {
                    associations.SetValue(".md", ProgId);
                    associations.SetValue(".markdown", ProgId);
                }
            }
            // The value name is ApplicationName, the same string DefaultAppsUri passes as
            // registeredAppUser.
            using (RegistryKey registered = userRoot.CreateSubKey("Software\\RegisteredApplications"))
                registered.SetValue(ApplicationName, "Software\\Inklet\\Capabilities");
            foreach (string extension in new[] { ".md", ".markdown" }) {
                // Each extension lists the ProgId as a value name under OpenWithProgids, with
                // empty data of kind None.
                using (RegistryKey choices = userRoot.CreateSubKey("Software\\Classes\\" + extension + "\\OpenWithProgids"))
                    choices.SetValue(ProgId, new byte[0], RegistryValueKind.None);
            }
        }

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr first, IntPtr second);

        /// <summary>
        /// 0x08000000 is SHCNE_ASSOCCHANGED, telling the shell that file associations have changed.
        /// </summary>
        public static void NotifyAssociationChange() { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); }

        public static string DefaultAppsUri
        {
            // EscapeDataString percent-encodes the space and the non-ASCII characters of
            // ApplicationName for the settings URI.
            get { return "ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(ApplicationName); }
        }
    }
}
