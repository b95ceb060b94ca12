/*
 * Installs, updates and uninstalls a per-user copy of the game from a zip payload embedded in the
 * running assembly, and records every extracted file in an XML receipt inside the install folder.
 * Install checks the payload's SHA-256 and extracts it into a sibling staging folder. It then
 * swaps staging in for any existing tree through a backup folder and writes the current user's
 * uninstall registry key and shortcuts. If any step fails, it rolls back only the steps that
 * finished. Uninstall reads the receipt and deletes only the files it lists, plus folders left
 * empty. Each relative path taken from the package or a receipt goes through Destination, which
 * keeps it under the chosen root and rejects linked folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace LostHopelessTD.Setup {
    /// <summary>
    /// Stateless helpers; all shared state lives in the file system and under the current user's
    /// registry key at RegistryPath.
    /// </summary>
    static class Engine {
        internal const string ProductId = "de.solsarel.losthopelesstd";
        internal const string ProductName = "Lost Hopeless TD";
        internal const string PublisherName = "solsarel.de";
        internal const string ExeName = "LostHopelessTD.exe";
        internal const string ReceiptName = "installation.xml";
        internal const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LostHopelessTD";
        /// <summary>
        /// Returns the registered InstallLocation only while a receipt still exists there, so a
        /// stale entry for a deleted folder falls back to
        /// LocalApplicationData\Programs\ProductName.
        /// </summary>
        internal static string DefaultDirectory {get {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath)) {
                string value = key == null ? null : key.GetValue("InstallLocation") as string;
                if (!String.IsNullOrWhiteSpace(value) && File.Exists(Path.Combine(value, ReceiptName))) return value;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\"+ProductName);
        }}
        internal static string MenuDirectory {get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductName);
        }}
        internal static string DataDirectory {get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LostHopelessTD");
        }}
        /// <summary>
        /// Strips trailing separators so "C:\Games\X\" and "C:\Games\X" compare equal; a drive root
        /// such as "C:\" becomes "C:".
        /// </summary>
        internal static string Canonical(string path) {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        /// <summary>
        /// Turns a folder the user picked into the real install folder. It is used as-is if its
        /// name equals ProductName or it already holds a receipt or the game exe; otherwise a
        /// ProductName subfolder is appended, so "D:\Games" becomes "D:\Games\" plus ProductName.
        /// </summary>
        internal static string InstallationDirectoryForSelection(string path) {
            string full = Path.GetFullPath(path);
            DirectoryInfo info = new DirectoryInfo(full);
            if (info.Name.Equals(ProductName, StringComparison.OrdinalIgnoreCase)
                || File.Exists(Path.Combine(full, ReceiptName))
                || File.Exists(Path.Combine(full, ExeName))) return full;
            return Path.Combine(full, ProductName);
        }
        internal static void ValidateRoot(string path) {
            string full = Canonical(path);
            // Canonical reduces "C:\" to "C:", which equals the root with its backslash trimmed,
            // so drive roots are refused; any path under five characters, such as "C:\a", is
            // refused too.
            if (full.Length < 5 || full.Equals(Path.GetPathRoot(full).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose a dedicated installation folder, not a drive root.");
            // Only exact matches are blocked; subfolders stay allowed, which includes the default
            // location under LocalApplicationData\Programs.
            foreach (string blocked in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),DataDirectory}) {
                // The length check skips special folders that resolve to an empty string, which
                // Canonical could not take.
                if (blocked.Length > 0 && full.Equals(Canonical(blocked), StringComparison.OrdinalIgnoreCase)) throw new IOException("This folder cannot be used as the installation directory.");
            }
            CheckParents(full);
        }
        /// <summary>
        /// Walks from path up to the drive root and throws on any existing level that is a reparse
        /// point (symlink or junction); levels that do not exist yet are skipped, so it also works
        /// for folders still to be created.
        /// </summary>
        internal static void CheckParents(string path) {
            for (DirectoryInfo info = new DirectoryInfo(path); info != null; info = info.Parent)
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked folders are not supported for security reasons.");
        }
        /// <summary>
        /// Maps a relative path from a zip entry or receipt to an absolute path under root. Rooted
        /// paths and any colon (drive-relative forms like "C:x", or stream names) are refused, and
        /// so is any ".", ".." or empty segment, which also catches "a//b" and trailing slashes.
        /// </summary>
        internal static string Destination(string root, string relative) {
            if (String.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")) throw new IOException("Invalid package path.");
            string normalized = relative.Replace('/', '\\');
            string[] parts = normalized.Split('\\');
            if (parts.Any(part => part == ".." || part == "." || part.Length == 0)) throw new IOException("Invalid package path.");
            string candidate = Path.GetFullPath(Path.Combine(root, normalized));
            // The trailing separator in the prefix keeps root "C:\Game" from accepting
            // "C:\Game2\x", and it also stops root itself from being returned.
            if (!candidate.StartsWith(Canonical(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("The package path is outside the installation folder.");
            // Only the folders above the target file are checked for links; the file itself may
            // not exist yet.
            CheckParents(Path.GetDirectoryName(candidate));
            return candidate;
        }
        /// <summary>
        /// Validates root and requires a matching ProductId and a non-null file list. Every listed
        /// path is passed through Destination, so a receipt with an escaping entry fails here,
        /// before any caller deletes anything.
        /// </summary>
        internal static Receipt ReadReceipt(string root) {
            ValidateRoot(root);
            string file = Path.Combine(root, ReceiptName);
            if (!File.Exists(file)) throw new IOException("No Lost Hopeless TD installation receipt was found in this folder. Choose the folder where the game is installed.");
            using (var stream = File.OpenRead(file)) {
                Receipt receipt = (Receipt)new XmlSerializer(typeof(Receipt)).Deserialize(stream);
                if (receipt == null || receipt.ProductId != ProductId || receipt.Files == null) throw new IOException("No valid Lost Hopeless TD installation receipt was found.");
                foreach (string relative in receipt.Files) Destination(root, relative);
                return receipt;
            }
        }
        /// <summary>
        /// Matches running processes by name, then compares the main module path with this root's
        /// exe, so only a copy started from this root blocks. If a matching process's module path
        /// cannot be read (Win32Exception), that copy cannot be ruled out, so this throws as well.
        /// A process that exited meanwhile raises InvalidOperationException and is ignored.
        /// </summary>
        internal static void CheckNotRunning(string root) {
            foreach (Process process in Process.GetProcessesByName("LostHopelessTD")) using (process) try {
                if (Canonical(process.MainModule.FileName).Equals(Canonical(Path.Combine(root, ExeName)), StringComparison.OrdinalIgnoreCase)) throw new IOException("Close Lost Hopeless TD before installing or uninstalling.");
            } catch (System.ComponentModel.Win32Exception) { throw new IOException("Close all running copies of Lost Hopeless TD."); } catch (InvalidOperationException) {}
        }
        /// <summary>
        /// Checks run before anything is written: root validity, no copy running from it, no other
        /// registered install, and a valid receipt if the folder is not empty.
        /// </summary>
        internal static void Install(string destination, bool desktop, Action<int,string> progress) {
            string root = Canonical(destination);
            ValidateRoot(root);
            CheckNotRunning(root);
            // One install per user: a different registered location blocks only if it still holds
            // a receipt.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath)) {
                string existing = key == null ? null : key.GetValue("InstallLocation") as string;
                if (!String.IsNullOrWhiteSpace(existing) && !Canonical(existing).Equals(root, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(existing, ReceiptName)))
                    throw new IOException("Already installed in "+existing+". Use the same folder to update, or uninstall the existing copy first.");
            }
            Receipt oldReceipt = null;
            // A non-empty target must already be an install; reading oldReceipt here validates it
            // and keeps its file list for rollback and cleanup.
            if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) {
                if (!File.Exists(Path.Combine(root, ReceiptName))) throw new IOException("This folder already contains files and is not a registered Lost Hopeless TD installation. Choose an empty folder or a dedicated game subfolder, for example: "+Path.Combine(root, ProductName));
                oldReceipt = ReadReceipt(root);
            }
            // Staging and backup are siblings of root with random suffixes, so every
            // Directory.Move in the swap is a rename within the same parent folder.
            string staging = root + ".staging-" + Guid.NewGuid().ToString("N");
            string backup = root + ".backup-" + Guid.NewGuid().ToString("N");
            Receipt receipt = new Receipt{ProductId=ProductId,Version=Build.Version,NumericVersion=Build.NumericVersion,DesktopShortcut=desktop};
            bool stagingMoved = false;
            bool backupCreated = false;
            try {
                using (Stream source = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip")) {
                    if (source == null) throw new IOException("The installation package is missing.");
                    progress(0,"Verifying installation package ...");
                    using (SHA256 sha = SHA256.Create()) {
                        // The hash is formatted as uppercase hex without dashes and compared
                        // without regard to case.
                        string actual = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "");
                        if (!actual.Equals("@@PAYLOAD_SHA256@@", StringComparison.OrdinalIgnoreCase)) throw new IOException("The installation package is corrupted.");
                    }
                    // Hashing read the stream to its end, so it is rewound before the archive
                    // reads it.
                    source.Position = 0;
                    using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read)) {
                        long total = 0;
                        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Entries with an empty Name are folder entries and are skipped; folders
                        // are created from the file paths instead.
                        foreach (ZipArchiveEntry item in archive.Entries) if (!String.IsNullOrEmpty(item.Name)) {
                            // This first pass validates every entry and totals the sizes before
                            // anything is written to disk.
                            Destination(staging, item.FullName);
                            // Refuses duplicates, compared ignoring case after slash normalization
                            // (so "a/b" and "A\b" collide), any entry named like the receipt, and
                            // entries whose Unix file type in the high 16 bits of
                            // ExternalAttributes is 0xA000, a symbolic link.
                            if (!names.Add(item.FullName.Replace('/', '\\')) || item.FullName.Equals(ReceiptName, StringComparison.OrdinalIgnoreCase) || ((item.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                                throw new IOException("Invalid package entry.");
                            // checked makes an overflowing total throw instead of wrapping, and
                            // that failure reaches the catch block like any other.
                            total = checked(total+item.Length);
                        }
                        var drive = new DriveInfo(Path.GetPathRoot(root));
                        // Needs the uncompressed total plus 64 MiB of headroom on root's drive.
                        if (drive.AvailableFreeSpace < total + 64L*1024*1024) throw new IOException("Not enough free disk space.");
                        Directory.CreateDirectory(staging);
                        long written = 0;
                        foreach (ZipArchiveEntry item in archive.Entries) if (!String.IsNullOrEmpty(item.Name)) {
                            string output = Destination(staging, item.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(output));
                            // The path is recorded before the file is written, so a partly written
                            // file is still removed by the cleanup in finally.
                            receipt.Files.Add(item.FullName.Replace('/', '\\'));
                            using (Stream entry = item.Open(), file = File.Create(output)) entry.CopyTo(file);
                            written += item.Length;
                            // Extraction covers 0 to 90 percent; 300 of 1000 bytes written gives
                            // 27. Math.Max guards a package whose entries are all zero bytes.
                            progress((int)(written*90/Math.Max(1,total)), "Installing game files and Java runtime ...");
                        }
                    }
                    foreach (string required in new[]{ExeName,"uninstall.exe",@"runtime\bin\java.exe",@"app\program.jar"})
                        if (!File.Exists(Destination(staging,required))) throw new IOException("Incomplete package: "+required);
                    // Written last, so the receipt lists exactly the files that were extracted.
                    using (FileStream file = File.Create(Path.Combine(staging, ReceiptName))) new XmlSerializer(typeof(Receipt)).Serialize(file, receipt);
                    // The swap order is: old tree to backup, then staging to root.
                    // stagingMoved and backupCreated record how far this got, so the catch
                    // block undoes only those steps.
                    if (Directory.Exists(root)) {
                        MoveDirectory(root, backup);
                        backupCreated = true;
                    }
                    MoveDirectory(staging, root);
                    stagingMoved = true;
                    progress(94,"Creating Start menu shortcuts and Windows app entry ...");
                    // If Register throws, stagingMoved is already true, so the catch block removes
                    // the new entry and files.
                    Register(root, receipt);
                }
            } catch {
                if (stagingMoved) {
                    // Unregister leaves the key alone if it points elsewhere; DeleteOwnedFiles
                    // removes only files listed in the new receipt.
                    Unregister(root, receipt);
                    DeleteOwnedFiles(root, receipt);
                }
                // The backup is moved back only when root is gone, because Directory.Move cannot
                // overwrite an existing folder.
                if (backupCreated && !Directory.Exists(root)) {
                    MoveDirectory(backup, root);
                    // A fresh install has no old receipt and so nothing to re-register.
                    if (oldReceipt != null) Register(root, oldReceipt);
                }
                throw;
            } finally {
                // Runs on every path; the staging folder still exists only if it was never moved
                // in, and its files are removed using the new receipt's list.
                if (Directory.Exists(staging)) DeleteOwnedFiles(staging, receipt);
            }
            // After success, the old tree is emptied using the old receipt's list, so unlisted
            // files stay in the backup folder. Without a receipt, the backup can only be the empty
            // folder accepted earlier.
            if (backupCreated && Directory.Exists(backup)) {
                if (oldReceipt != null) DeleteOwnedFiles(backup, oldReceipt);
                else if (!Directory.EnumerateFileSystemEntries(backup).Any()) Directory.Delete(backup);
            }
            progress(100,"Installation complete. Java is already included.");
        }
        /// <summary>
        /// Makes up to 20 attempts, 250 ms apart (19 waits, about 4.75 s). From the twentieth
        /// attempt on, the exception filters are false, so the last failure propagates to the
        /// caller.
        /// </summary>
        internal static void MoveDirectory(string source, string destination) {
            for (int attempt = 0;; attempt++) {
                try { Directory.Move(source, destination); break; }
                catch (IOException) when (attempt < 19) {}
                catch (UnauthorizedAccessException) when (attempt < 19) {}
                System.Threading.Thread.Sleep(250);
            }
        }
        /// <summary>
        /// Rewrites every uninstall value and both Start menu shortcuts on each call. The desktop
        /// shortcut is created or removed according to the receipt's flag. The removals go through
        /// DeleteShortcut, so only links pointing into root are deleted.
        /// </summary>
        internal static void Register(string root, Receipt receipt) {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
                key.SetValue("InstallLocation", root);
                key.SetValue("DisplayName", ProductName);
                key.SetValue("DisplayVersion", receipt.Version);
                key.SetValue("Publisher", PublisherName);
                key.SetValue("DisplayIcon", Path.Combine(root, ExeName));
                key.SetValue("UninstallString", Quote(Path.Combine(root,"uninstall.exe")));
                key.SetValue("QuietUninstallString", Quote(Path.Combine(root,"uninstall.exe"))+" --silent");
                key.SetValue("URLInfoAbout", "https://solsarel.de/lost-hopeless-td/");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            Directory.CreateDirectory(MenuDirectory);
            Shortcut(Path.Combine(MenuDirectory,ProductName+".lnk"), Path.Combine(root,ExeName), root);
            Shortcut(Path.Combine(MenuDirectory,"Uninstall "+ProductName+".lnk"), Path.Combine(root,"uninstall.exe"), root);
            DeleteShortcut(Path.Combine(MenuDirectory,ProductName+" deinstallieren.lnk"), root);
            string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProductName+".lnk");
            if (receipt.DesktopShortcut) Shortcut(desktopLink, Path.Combine(root,ExeName), root);
            else DeleteShortcut(desktopLink, root);
        }
        /// <summary>
        /// ReadReceipt validates the folder before anything else runs. Files go before the registry
        /// entry, so if deletion throws, the entry and shortcuts remain and uninstall can be run
        /// again.
        /// </summary>
        internal static void Uninstall(string root, Action<int,string> progress) {
            root = Canonical(root);
            Receipt receipt = ReadReceipt(root);
            CheckNotRunning(root);
            progress(10,"Removing installed game files and runtime ...");
            DeleteOwnedFiles(root, receipt);
            progress(90,"Removing Start menu shortcuts and Windows app entry ...");
            Unregister(root, receipt);
            progress(100,"Uninstallation complete. Saved games and settings have been kept.");
        }
        /// <summary>
        /// Deletes only the files listed in the receipt, then the receipt itself, then any folder
        /// under root left empty.
        /// </summary>
        internal static void DeleteOwnedFiles(string root, Receipt receipt) {
            ValidateRoot(root);
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The stable sort moves uninstall.exe to the end, so it is removed after every other
            // listed file.
            foreach (string relative in receipt.Files.OrderBy(path => path.Equals("uninstall.exe",StringComparison.OrdinalIgnoreCase) ? 1 : 0)) {
                string file = Destination(root,relative);
                if (File.Exists(file)) File.Delete(file);
                string parent = Path.GetDirectoryName(file);
                // Collects every ancestor folder strictly below root; root itself is handled
                // separately at the end.
                while (parent.StartsWith(Canonical(root)+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                    directories.Add(parent); parent = Path.GetDirectoryName(parent);
                }
            }
            string receiptFile = Path.Combine(root, ReceiptName);
            if (File.Exists(receiptFile)) File.Delete(receiptFile);
            // Longest paths first, so children are removed before their parents; a folder still
            // holding unlisted files is kept.
            foreach (string directory in directories.OrderByDescending(path => path.Length)) {
                if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
            }
            if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
        }
        /// <summary>
        /// Returns early only when the key exists and names another location, so that install's key
        /// and shortcuts stay. With no key, it still removes any shortcuts that point into root.
        /// </summary>
        internal static void Unregister(string root, Receipt receipt) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath)) {
                if (key != null && !String.Equals(key.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase)) return;
            }
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
            DeleteShortcut(Path.Combine(MenuDirectory,ProductName+".lnk"), root);
            DeleteShortcut(Path.Combine(MenuDirectory,"Uninstall "+ProductName+".lnk"), root);
            DeleteShortcut(Path.Combine(MenuDirectory,ProductName+" deinstallieren.lnk"), root);
            DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),ProductName+".lnk"), root);
            // The Start menu folder is removed only once it is empty.
            if (Directory.Exists(MenuDirectory) && !Directory.EnumerateFileSystemEntries(MenuDirectory).Any()) Directory.Delete(MenuDirectory);
        }
        /// <summary>
        /// Drives the WScript.Shell COM object by late binding: CreateShortcut opens the link in
        /// memory and Save writes it. The icon is always index 0 of the game exe in
        /// workingDirectory, so the uninstall link shows the game icon. Both COM objects are
        /// released in finally, even if a property set fails.
        /// </summary>
        internal static void Shortcut(string file, string target, string workingDirectory) {
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object link = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new[]{(object)file});
            try {
                link.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new[]{(object)target});
                link.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new[]{(object)workingDirectory});
                link.GetType().InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new[]{(object)(Path.Combine(workingDirectory, ExeName)+",0")});
                link.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new[]{(object)ProductName});
                link.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
            } finally {
                Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
            }
        }
        /// <summary>
        /// Deletes the link only when its target resolves inside root, so links to other installs
        /// or to unrelated targets stay untouched.
        /// </summary>
        internal static void DeleteShortcut(string file, string root) {
            if (!File.Exists(file)) return;
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object link = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new[]{(object)file});
            bool owned;
            try {
                string target = (string)link.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, link, null);
                owned = Canonical(target).StartsWith(Canonical(root)+"\\", StringComparison.OrdinalIgnoreCase);
            } finally {
                Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
            }
            if (owned) File.Delete(file);
        }
        internal static string Quote(string value) { return "\""+value+"\""; }
        /// <summary>
        /// Appends a UTC ISO 8601 timestamp and the full exception text to installer.log, and
        /// swallows any error so logging never replaces the original failure.
        /// </summary>
        internal static void Log(Exception failure) {
            try {
                Directory.CreateDirectory(DataDirectory);
                File.AppendAllText(Path.Combine(DataDirectory, "installer.log"), DateTime.UtcNow.ToString("o")+" "+failure+Environment.NewLine);
            } catch {}
        }
    }
}
