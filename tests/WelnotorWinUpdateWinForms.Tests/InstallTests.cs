using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using Microsoft.CSharp;
using Xunit;

namespace Welnotor.WinUpdate.Tests
{
    public class InstallTests
    {
        private const string LegacyCode = "{0B5C3E10-7F2A-4D0B-8E11-5A0C9D7E0001}";
        private readonly string sWork = Path.Combine(Path.GetTempPath(), "WelnotorWinUpdateTests-" + Guid.NewGuid().ToString("N"));

        //
        // Runs the built program from a folder of its own, against a copy of the sample manifest (changed by
        // editManifest), the msiexec stand-in first on PATH and a registry of its own, until it ends, bDone
        // holds or the time is up; returns its exit code, -1 where it had to be stopped.
        //
        private int Run(string sArguments, Action<XmlDocument> editManifest, Func<Boolean> bDone)
        {
            string sServer = Path.Combine(sWork, "server", "updates");
            Directory.CreateDirectory(sServer);
            Directory.CreateDirectory(sTemp);
            foreach (string sFile in Directory.GetFiles(Path.Combine(TestServer.Stubs, "server", "updates")))
                File.Copy(sFile, Path.Combine(sServer, Path.GetFileName(sFile)));
            XmlDocument manifest = new XmlDocument();
            manifest.Load(Path.Combine(sServer, "Manifest.xml"));
            XmlNode legacyPrompt = manifest.SelectSingleNode("//LegacyPrompt");
            legacyPrompt.ParentNode.RemoveChild(legacyPrompt);
            editManifest(manifest);
            manifest.Save(Path.Combine(sServer, "Manifest.xml"));
            Directory.CreateDirectory(Path.Combine(sWork, "registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", LegacyCode.ToLowerInvariant()));

            using (TestServer server = new TestServer(Path.Combine(sWork, "server")))
            {
                File.WriteAllText(Path.Combine(sWork, "ConnectionSettings.xml"), File.ReadAllText(Path.Combine(TestServer.Stubs, "ConnectionSettings.xml")).Replace("8765", server.Port.ToString()));
                ProcessStartInfo processInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelnotorWinUpdateWinForms.exe"), sArguments));
                processInfo.UseShellExecute = false;
                processInfo.WorkingDirectory = sWork;
                processInfo.EnvironmentVariables["PATH"] = TestServer.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
                processInfo.EnvironmentVariables["TMPDIR"] = sTemp;
                processInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(sWork, "registry");

                using (Process program = Process.Start(processInfo))
                {
                    for (int i = 0; i < 300 && !program.HasExited && !bDone(); i++)
                        Thread.Sleep(100);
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
            return File.Exists(sLog) ? File.ReadAllText(sLog) : string.Empty;
        }

        [Fact]
        public void UnattendedUpdateRemovesLegacyDownloadsAndInstallsInManifestOrder()
        {
            Run("/np /c:fr-FR", manifest => { }, () => MsiexecLog().Contains("ReportsFr.msi"));

            string[] lines = MsiexecLog().Trim().Split('\n');
            Assert.Equal(new[]
            {
                string.Format("/x{0} /qn", LegacyCode),
                "/i Core.msi /passive ALLUSERS=1 LANG=fr",
                "/i Reports.msi /passive ALLUSERS=1 LANG=fr",
                "/i ReportsFr.msi /passive ALLUSERS=1 LANG=fr",
            }, Array.ConvertAll(lines, l => l.Substring(l.IndexOf(": ") + 2)));
            Assert.StartsWith(sTemp, lines[1]);
            foreach (string sPackage in new[] { "Core.msi", "Reports.msi", "ReportsFr.msi" })
                Assert.Equal(File.ReadAllText(Path.Combine(TestServer.Stubs, "server", "updates", sPackage)), File.ReadAllText(Path.Combine(sTemp, sPackage)));
        }

        [Fact]
        public void HashMismatchStopsBeforeAnyInstall()
        {
            Run("/np", manifest => manifest.SelectSingleNode("//Component/Hash").InnerText = "bad", () => File.Exists(Path.Combine(sTemp, "Core.msi")));

            // The DownloadError box holds the run after the first package: the next is never fetched, nothing installed.
            Assert.True(File.Exists(Path.Combine(sTemp, "Core.msi")));
            Assert.False(File.Exists(Path.Combine(sTemp, "Reports.msi")));
            Assert.DoesNotContain("/i ", MsiexecLog());
        }

        [Fact]
        public void QuietRunWithNothingToUpdateEnds()
        {
            Assert.Equal(0, Run("/q", manifest => manifest.SelectSingleNode("//Components").RemoveAll(), () => false));
            Assert.Equal(string.Empty, MsiexecLog());
        }

        [Fact]
        public void RuntimePackageInstallFollowsItsExitCode()
        {
            CompilerParameters parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(Path.GetTempPath(), "WelnotorExitCode.exe") };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, "static class P { static int Main(string[] a) { return int.Parse(a[0]); } }");
            Assert.Empty(results.Errors);
            MethodInfo installPackage = typeof(Main).GetMethod("InstallPackage", BindingFlags.NonPublic | BindingFlags.Instance);

            using (Main main = new Main())
            {
                Func<string, object> install = sExitCode => installPackage.Invoke(main, new object[] { new Settings.Component
                {
                    package = Settings.PackageType.runtime, PackageFile = "WelnotorExitCode.exe", CommandLine = sExitCode,
                    Name = new[] { new Settings.LocalizedString { culture = "en", Value = "Runtime" } },
                } });
                // 1638 also passes, but a Unix exit code keeps only its low byte: no package here can return it.
                Assert.Equal(true, install("0"));
                Assert.Equal(false, install("1603"));
            }
        }
    }
}
