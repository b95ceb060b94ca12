using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

namespace LostHopelessTD.Setup.Tests {
    // The tests share the HKCU entry and installer.log, so they sit in one class and run one at a time.
    public class UninstallTests : IDisposable {
        readonly string work = Path.Combine(Path.GetTempPath(), "LostHopelessTD-tests-" + Guid.NewGuid().ToString("N"));
        static readonly string Built = typeof(Engine).Assembly.Location;

        public void Dispose() {
            Registry.CurrentUser.DeleteSubKeyTree(Engine.RegistryPath, false);
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }

        // An installation as the installer leaves it: listed files in subfolders, a saved game
        // beside them, the receipt and the per-user entry.
        string MakeInstallation(string name, params string[] files) {
            string root = Path.Combine(work, name);
            if (files.Length == 0) files = new[]{"LostHopelessTD.exe", "uninstall.exe", @"app\program.jar", @"runtime\bin\java.exe"};
            Receipt receipt = new Receipt{ProductId = Engine.ProductId};
            foreach (string relative in files) {
                receipt.Files.Add(relative);
                string file = Path.Combine(root, relative.Replace('\\', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                if (relative == "uninstall.exe") File.Copy(Built, file); else File.WriteAllText(file, relative);
            }
            Directory.CreateDirectory(Path.Combine(root, "saves"));
            File.WriteAllText(Path.Combine(root, "saves", "slot1.sav"), "level 3");
            using (FileStream stream = File.Create(Path.Combine(root, Engine.ReceiptName))) new XmlSerializer(typeof(Receipt)).Serialize(stream, receipt);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Engine.RegistryPath)) key.SetValue("InstallLocation", root);
            return root;
        }

        static void AssertUninstalled(string root) {
            Assert.Equal(new[]{Path.Combine(root, "saves", "slot1.sav")}, Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Where(File.Exists));
            Assert.Equal(new[]{Path.Combine(root, "saves")}, Directory.GetDirectories(root));
            Assert.False(Registered());
        }

        // Mono keeps an open key's folder cached, so each look is closed again.
        static bool Registered() {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Engine.RegistryPath)) return key != null;
        }

        static int Run(string exe, string arguments) {
            using (Process process = Process.Start(new ProcessStartInfo("mono", Engine.Quote(exe) + " " + arguments){UseShellExecute = false})) {
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void InstalledUninstallerRelaunchesFromTempAndRemovesTheGameSilently() {
            string root = MakeInstallation("game");
            Assert.Equal(0, Run(Path.Combine(root, "uninstall.exe"), "--silent"));
            // The copy in the temp folder does the work after the installed one has exited;
            // removing the registry entry is its last step.
            for (int wait = 0; wait < 600 && Registered(); wait++) Thread.Sleep(100);
            AssertUninstalled(root);
        }

        [Fact]
        public void WindowUninstallsOnceAndRefusesToCloseWhileBusy() {
            string root = MakeInstallation("game");
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (SetupForm cancelled = new SetupForm(true, root)) {
                cancelled.Show();
                cancelled.Controls.OfType<Button>().Single(button => button.Text == "Cancel").PerformClick();
                Assert.False(cancelled.Visible);
            }
            Assert.True(File.Exists(Path.Combine(root, Engine.ReceiptName)));
            using (SetupForm form = new SetupForm(true, root)) {
                form.Show();
                Button action = form.Controls.OfType<Button>().Single(button => button.Text == "Uninstall");
                action.PerformClick();
                form.Close();
                Assert.True(form.Visible);
                for (int wait = 0; wait < 600 && action.Text != "Finish"; wait++) { Application.DoEvents(); Thread.Sleep(100); }
                Application.DoEvents();
                Assert.Equal("Finish", action.Text);
                Assert.Contains(form.Controls.OfType<Label>(), label => label.Text.StartsWith("Uninstallation complete"));
                action.PerformClick();
                Assert.False(form.Visible);
            }
            AssertUninstalled(root);
        }

        [Fact]
        public void SilentRefusalsDeleteNothingAndAreLogged() {
            string log = Path.Combine(Engine.DataDirectory, "installer.log");
            string missing = MakeInstallation("missing");
            File.Delete(Path.Combine(missing, Engine.ReceiptName));
            string leaving = MakeInstallation("leaving", @"..\outside.txt");
            string running = MakeInstallation("running");
            File.Delete(Path.Combine(running, Engine.ExeName));
            File.Copy("/bin/sleep", Path.Combine(running, Engine.ExeName));
            Process.Start("chmod", "+x " + Engine.Quote(Path.Combine(running, Engine.ExeName))).WaitForExit();
            using (Process game = Process.Start(new ProcessStartInfo(Path.Combine(running, Engine.ExeName), "60"){UseShellExecute = false})) try {
                foreach (var refusal in new[]{Tuple.Create(missing, "No Lost Hopeless TD installation receipt"), Tuple.Create(leaving, "Invalid package path"), Tuple.Create(running, "Close Lost Hopeless TD")}) {
                    string[] before = Directory.GetFileSystemEntries(work, "*", SearchOption.AllDirectories);
                    long logged = File.Exists(log) ? new FileInfo(log).Length : 0;
                    Assert.Equal(1, Run(Built, "--remove " + Engine.Quote(refusal.Item1) + " --silent"));
                    Assert.Equal(before, Directory.GetFileSystemEntries(work, "*", SearchOption.AllDirectories));
                    using (FileStream stream = File.OpenRead(log)) {
                        stream.Position = logged;
                        Assert.Contains(refusal.Item2, new StreamReader(stream).ReadToEnd());
                    }
                }
            } finally { game.Kill(); }
        }

        [Fact]
        public void EntryOfAnotherInstallationStays() {
            string root = MakeInstallation("game");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Engine.RegistryPath)) key.SetValue("InstallLocation", Path.Combine(work, "elsewhere"));
            Engine.Uninstall(root, delegate(int value, string message) {});
            Assert.False(Directory.Exists(Path.Combine(root, "app")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Engine.RegistryPath)) Assert.Equal(Path.Combine(work, "elsewhere"), key.GetValue("InstallLocation"));
        }
    }
}
