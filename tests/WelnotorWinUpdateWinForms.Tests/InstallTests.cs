using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.CSharp;
using Xunit;

// Forms under Mono share one display connection: tests that make forms must not run beside each other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welnotor.WinUpdate.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Run creates an uninstall key with this product code, so the legacy product appears
        /// installed to the program.
        /// </summary>
        private const string LegacyCode = "{0B5C3E10-7F2A-4D0B-8E11-5A0C9D7E0001}";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own work folder.
        /// </summary>
        private readonly string sWork = Path.Combine(Path.GetTempPath(), "WelnotorWinUpdateTests-" + Guid.NewGuid().ToString("N"));

        //
        // Runs the built program from a folder of its own, against a copy of the sample manifest (changed by
        // editManifest), the msiexec stand-in first on PATH (after sWork, for a test's own) and a registry of its own,
        // until it ends, bDone holds or the time is up; returns its exit code, -1 where it had to be stopped.
        //
        private int Run(string sArguments, Action<XmlDocument> editManifest, Func<Boolean> bDone)
        {
            string sServer = Path.Combine(sWork, "server", "updates");
            Directory.CreateDirectory(sServer);
            Directory.CreateDirectory(sTemp);
            // The shared stubs stay untouched: every run edits its own copy.
            foreach (string sFile in Directory.GetFiles(Path.Combine(TestServer.Stubs, "server", "updates")))
                File.Copy(sFile, Path.Combine(sServer, Path.GetFileName(sFile)));
            XmlDocument manifest = new XmlDocument();
            manifest.Load(Path.Combine(sServer, "Manifest.xml"));
            XmlNode legacyPrompt = manifest.SelectSingleNode("//LegacyPrompt");
            // Every run drops the LegacyPrompt element before the test's own edit, so no test's
            // manifest has it.
            legacyPrompt.ParentNode.RemoveChild(legacyPrompt);
            editManifest(manifest);
            manifest.Save(Path.Combine(sServer, "Manifest.xml"));
            // The program's registry lives in files under sWork/registry, so creating this folder
            // makes the legacy product's uninstall key exist.
            Directory.CreateDirectory(Path.Combine(sWork, "registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", LegacyCode.ToLowerInvariant()));

            using (TestServer server = new TestServer(Path.Combine(sWork, "server")))
            {
                // The stub settings name port 8765; the copy written into sWork, the program's
                // working directory, names the port this server really uses.
                File.WriteAllText(Path.Combine(sWork, "ConnectionSettings.xml"), File.ReadAllText(Path.Combine(TestServer.Stubs, "ConnectionSettings.xml")).Replace("8765", server.Port.ToString()));
                ProcessStartInfo processInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelnotorWinUpdateWinForms.exe"), sArguments));
                processInfo.UseShellExecute = false;
                processInfo.WorkingDirectory = sWork;
                // sWork comes first so a test's own msiexec.exe, such as the failing one below, is
                // found before the stub in Stubs.
                processInfo.EnvironmentVariables["PATH"] = sWork + Path.PathSeparator + TestServer.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
                // TMPDIR points the program's temporary files at sTemp; the asserts rely on
                // downloads and msiexec.log landing there.
                processInfo.EnvironmentVariables["TMPDIR"] = sTemp;
                processInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(sWork, "registry");

                using (Process program = Process.Start(processInfo))
                {
                    // At most 300 waits of 100 ms, about 30 s, ending early when the program exits
                    // or bDone holds.
                    for (int i = 0; i < 300 && !program.HasExited && !bDone(); i++)
                        Thread.Sleep(100);
                    // A program still running two seconds later is usually held by a box; it is
                    // killed and the run reports -1.
                    if (program.WaitForExit(2000))
                        return program.ExitCode;
                    program.Kill();
                    return -1;
                }
            }
        }

        private string sTemp
        {
            get { return Path.Combine(sWork, "tmp"); }
        }

        private string MsiexecLog()
        {
            string sLog = Path.Combine(sTemp, "msiexec.log");
            // Before any msiexec call there is no log file: the empty string lets Contains checks
            // fail instead of throwing.
            return File.Exists(sLog) ? File.ReadAllText(sLog) : string.Empty;
        }

        [Fact]
        public void UnattendedUpdateRemovesLegacyDownloadsAndInstallsInManifestOrder()
        {
            // The wait ends once ReportsFr.msi, the last expected install, is logged.
            Run("/np /c:fr-FR", manifest => { }, () => MsiexecLog().Contains("ReportsFr.msi"));

            // Each log line has a prefix before its first ": "; the expected list compares only
            // what follows it.
            string[] lines = MsiexecLog().Trim().Split('\n');
            Assert.Equal(new[]
            {
                string.Format("/x{0} /qn", LegacyCode),
                "/i Core.msi /passive ALLUSERS=1 LANG=fr",
                "/i Reports.msi /passive ALLUSERS=1 LANG=fr",
                "/i ReportsFr.msi /passive ALLUSERS=1 LANG=fr",
            }, Array.ConvertAll(lines, l => l.Substring(l.IndexOf(": ") + 2)));
            // The second line is the first install; its prefix starting with sTemp ties it to the
            // downloaded copy.
            Assert.StartsWith(sTemp, lines[1]);
            // Each downloaded package must have the same content as the one served.
            foreach (string sPackage in new[] { "Core.msi", "Reports.msi", "ReportsFr.msi" })
                Assert.Equal(File.ReadAllText(Path.Combine(TestServer.Stubs, "server", "updates", sPackage)), File.ReadAllText(Path.Combine(sTemp, sPackage)));
        }

        [Fact]
        public void HashMismatchStopsBeforeAnyInstall()
        {
            // The first Component in the manifest gets a hash that cannot match; the wait ends
            // once its package has been downloaded.
            Run("/np", manifest => manifest.SelectSingleNode("//Component/Hash").InnerText = "bad", () => File.Exists(Path.Combine(sTemp, "Core.msi")));

            // The DownloadError box holds the run after the first package: the next is never fetched, nothing installed.
            Assert.True(File.Exists(Path.Combine(sTemp, "Core.msi")));
            Assert.False(File.Exists(Path.Combine(sTemp, "Reports.msi")));
            Assert.DoesNotContain("/i ", MsiexecLog());
        }

        [Fact]
        public void HashMismatchWithExitDeclinedInstallsOnlyTheSoundPackages()
        {
            // The log lives in sWork, and the stub finds it through MSIEXEC_LOG, which is set on
            // this process so msiexec inherits it.
            string sLog = Path.Combine(sWork, "msiexec.log");
            Directory.CreateDirectory(sWork);
            Program.LogFile = Program.LogFile ?? StreamWriter.Null;
            Environment.SetEnvironmentVariable("PATH", TestServer.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", sLog);
            // Counts the boxes the timer has answered.
            int iBoxes = 0;
            try
            {
                using (TestServer server = new TestServer(Path.Combine(TestServer.Stubs, "server")))
                using (Main main = new Main())
                using (System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    // What OnLoad would do: the settings, the manifest (one bad hash, no legacy product) and what to update.
                    Settings.Manifest manifest = Program.GetManifest(server.Settings());
                    manifest.Components[0].Hash = "bad";
                    manifest.LegacyInfo = new Settings.Legacy[0];
                    // Marks all three components for update, the flags UpdatesAvailable would set.
                    manifest.Components[0].Update = manifest.Components[1].Update = manifest.Components[1].Components[0].Update = true;
                    typeof(Main).GetField("settings", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, server.Settings());
                    typeof(Main).GetField("manifest", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, manifest);
                    // OnLoad is unhooked so that Show does not load settings and a manifest of its
                    // own over the ones set above; a delegate with the same target and method
                    // compares equal, so -= finds the handler.
                    main.Load -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), main, "OnLoad");

                    // Answers each box: OK to DownloadError, then No to ExitPrompt: the user goes on with the update.
                    answer.Tick += (sender, e) =>
                    {
                        // Answering a modal box closes it, which changes OpenForms, so the loop
                        // walks a copy.
                        foreach (Form box in new ArrayList(Application.OpenForms))
                        {
                            // A box that already has a result is not counted again before it
                            // closes.
                            if (box != main && box.DialogResult == DialogResult.None)
                            {
                                // Every box gets No; setting any result other than None on a form
                                // shown modally closes it.
                                box.DialogResult = DialogResult.No;
                                iBoxes++;
                            }
                        }
                    };
                    answer.Start();
                    main.Show();
                    // The timer ticks only while messages are pumped: DoEvents does it here for up
                    // to 30 s, and each open box runs its own loop.
                    for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end && !(File.Exists(sLog) && File.ReadAllText(sLog).Contains("ReportsFr.msi")); Thread.Sleep(10))
                        Application.DoEvents();
                    // Calls the private OnExitClick directly, with null sender and arguments,
                    // before the using blocks dispose the timer, form and server.
                    typeof(Main).GetMethod("OnExitClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, new object[] { null, null });
                }
            }
            finally
            {
                // Cleared so that later runs of the stub in this process do not write to this
                // test's log.
                Environment.SetEnvironmentVariable("MSIEXEC_LOG", null);
            }

            // Two boxes: one after the bad download and one after the answer to go on.
            Assert.Equal(2, iBoxes);
            string sInstalled = File.ReadAllText(sLog);
            // Core.msi, first in the order the unattended test checks, is the package with the
            // spoiled hash; the other two are still installed.
            Assert.DoesNotContain("Core.msi", sInstalled);
            Assert.Contains("/i Reports.msi", sInstalled);
            Assert.Contains("/i ReportsFr.msi", sInstalled);
        }

        [Fact]
        public void FailedLegacyRemovalStopsTheUpdateThoughALaterOneSucceeds()
        {
            // A second legacy product whose removal fails; its key is created so that it appears
            // installed.
            const string FailingCode = "{0B5C3E10-7F2A-4D0B-8E11-5A0C9D7E0002}";
            string sMsiexec = Path.Combine(sWork, "msiexec.exe");
            Directory.CreateDirectory(Path.Combine(sWork, "registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", FailingCode.ToLowerInvariant()));
            // A shell script named msiexec.exe in sWork, first on PATH: it exits 1603 for the
            // removal of FailingCode and passes every other call, arguments unchanged, to the
            // stub.
            File.WriteAllText(sMsiexec, string.Format("#!/bin/sh\n[ \"$1\" = \"/x{0}\" ] && exit 1603\nexec \"{1}\" \"$@\"\n", FailingCode, Path.Combine(TestServer.Stubs, "msiexec.exe")));
            // Without the execute bit the script would not be run as msiexec.
            Process.Start("chmod", "+x \"" + sMsiexec + "\"").WaitForExit();

            Run("/np", manifest =>
            {
                XmlNode legacy = manifest.SelectSingleNode("//Legacy");
                XmlNode failing = legacy.CloneNode(true);
                failing.SelectSingleNode("ProductCode").InnerText = FailingCode;
                // Prepended, so the failing product is removed before LegacyCode.
                legacy.ParentNode.PrependChild(failing);
            }, () => MsiexecLog().Contains(LegacyCode));

            // The ExitPrompt box holds the run after the second removal: nothing is installed.
            Assert.Contains(string.Format("/x{0} /qn", LegacyCode), MsiexecLog());
            Assert.DoesNotContain("/i ", MsiexecLog());
        }

        [Fact]
        public void QuietRunWithNothingToUpdateEnds()
        {
            // RemoveAll clears every child of Components; bDone never holds, so Run waits for the
            // program to end, and it must end with 0 and no msiexec call.
            Assert.Equal(0, Run("/q", manifest => manifest.SelectSingleNode("//Components").RemoveAll(), () => false));
            Assert.Equal(string.Empty, MsiexecLog());
        }

        [Fact]
        public void RuntimePackageInstallFollowsItsExitCode()
        {
            CompilerParameters parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(Path.GetTempPath(), "WelnotorExitCode.exe") };
            // A program whose exit code is its first argument parsed as an int.
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, "static class P { static int Main(string[] a) { return int.Parse(a[0]); } }");
            Assert.Empty(results.Errors);
            MethodInfo installPackage = typeof(Main).GetMethod("InstallPackage", BindingFlags.NonPublic | BindingFlags.Instance);

            using (Main main = new Main())
            {
                // A runtime package whose command line is the exit code to return;
                // InstallPackage's result comes back boxed.
                Func<string, object> install = sExitCode => installPackage.Invoke(main, new object[] { new Settings.Component
                {
                    package = Settings.PackageType.runtime, PackageFile = "WelnotorExitCode.exe", CommandLine = sExitCode,
                    Name = new[] { new Settings.LocalizedString { culture = "en", Value = "Runtime" } },
                } });
                // 1638 also passes, but a Unix exit code keeps only its low byte: no package here can return it.
                Assert.Equal(true, install("0"));
                // 1603 must make the install count as failed.
                Assert.Equal(false, install("1603"));
            }
        }
    }
}
