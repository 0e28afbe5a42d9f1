/*
 * Drives an update check for installed modules: Main reads switches, opens an appending log in the
 * temp folder and runs the Main form, which the static helpers here serve. GetManifest fetches a
 * manifest over HTTP or HTTPS through CreateHttpWebRequest, and UpdatesAvailable compares its
 * component tree with versions read through RegistryKeys, setting each component's Update flag.
 * Other helpers write expiration dates, check for running processes or uninstall packages with
 * msiexec. The static fields hold the parsed switches and the log writer, so Main fills them
 * before the form runs and any helper logs.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Net;
using System.Resources;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.Security.Principal;

namespace Welnotor.WinUpdate
{
    static class Program
    {
        /// <summary>
        /// Looks up the Welnotor.WinUpdate.Strings resources in this assembly, following the
        /// current UI culture.
        /// </summary>
        public static ResourceManager rm = new ResourceManager("Welnotor.WinUpdate.Strings", typeof(Program).Assembly);
        public static StreamWriter LogFile;
        public static Boolean QuietMode = false;
        public static Boolean NoPrompt = false;
        /// <summary>
        /// Two-letter code of the UI culture, taken once at startup after any /c: switch is
        /// applied.
        /// </summary>
        public static string Language;
        /// <summary>
        /// Every argument, known or not, followed by one space, used only for the log line.
        /// </summary>
        public static string CommandLine = string.Empty;

        [STAThread]
        static void Main(string[] args)
        {
            foreach (string sArgument in args)
            {
                // Switches match case-insensitively, so /Q and /q both set quiet mode.
                if (sArgument.Equals("/q", StringComparison.OrdinalIgnoreCase))
                    QuietMode = true;
                else if (sArgument.Equals("/np", StringComparison.OrdinalIgnoreCase))
                    NoPrompt = true;
                else if (sArgument.StartsWith("/c:", StringComparison.OrdinalIgnoreCase))
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(sArgument.Substring(3));
                CommandLine += sArgument + " ";
            }
            Language = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

            // Opened in append mode so each run adds to the same log instead of replacing it.
            LogFile = new StreamWriter(Path.Combine(Path.GetTempPath(), "WelnotorWinUpdate.log"), true);
            // Flushes after each line, so entries are already on disk if the process ends
            // abruptly.
            LogFile.AutoFlush = true;
            LogFile.WriteLine(string.Format("{0} WinUpdate {1}", DateTime.Now, CommandLine));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Main());
        }

        public static Boolean IsElevated
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        public static void RestartElevated(string sArguments)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo(Application.ExecutablePath, sArguments);
            // The runas verb only raises an elevation prompt through the shell, which is why
            // UseShellExecute is set; the call returns without waiting for the new process.
            processInfo.Verb = "runas";
            processInfo.UseShellExecute = true;
            Process.Start(processInfo);
        }

        public static HttpWebRequest CreateHttpWebRequest(ConnectionSettings settings, string server, string location, string file, string method)
        {
            UriBuilder uri = new UriBuilder(settings.Secure ? "https" : "http", server);
            // A port of 0 keeps the scheme's default, 80 for http or 443 for https.
            if (settings.Port != 0)
                uri.Port = settings.Port;
            // With location "updates" and file "manifest.xml" the path becomes
            // "updates/manifest.xml".
            uri.Path = string.Format("{0}/{1}", location, file);

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri.Uri);
            webRequest.Method = method;
            // Credentials are attached only when a user name is set; otherwise the request goes
            // out without them.
            if (!string.IsNullOrEmpty(settings.UserName))
                webRequest.Credentials = new NetworkCredential(settings.UserName, settings.Password);

            return (webRequest);
        }

        public static Settings.Manifest GetManifest(ConnectionSettings settings)
        {
            try
            {
                HttpWebRequest webRequest = CreateHttpWebRequest(settings, settings.Server, settings.Location, settings.Manifest, "GET");
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(Settings.Manifest));
                    XmlTextReader xmlReader = new XmlTextReader(webResponse.GetResponseStream());
                    // With no resolver, parsing fetches no external DTDs or entities.
                    xmlReader.XmlResolver = null;
                    return ((Settings.Manifest)xmlSerializer.Deserialize(xmlReader));
                }
            }
            catch (Exception ex)
            {
                // Any failure, network or XML, is logged with the manifest name and turns into a
                // null result for the caller.
                LogFile.WriteLine(string.Format("{0} exception:{1}{2}", settings.Manifest, Environment.NewLine, ex.Message));
                return (null);
            }
        }

        public static string GetLocalizedString(Settings.LocalizedString[] strings)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            // Tries an exact culture name such as "de-DE", then the language "de", and finally the
            // first entry as the default.
            Settings.LocalizedString localized = Array.Find(strings, s => string.Equals(s.culture, culture.Name, StringComparison.OrdinalIgnoreCase))
                ?? Array.Find(strings, s => string.Equals(s.culture, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
                ?? strings[0];

            return (localized.Value);
        }

        public static Boolean UpdatesAvailable(Settings.Component[] components, string company)
        {
            Boolean bUpdate = false;
            foreach (Settings.Component component in components)
            {
                ModuleInfo moduleInfo = RegistryKeys.GetModuleInfo(component.ModuleCode, company);
                // A component is flagged when its module is absent or older; Version compares
                // numerically, so installed "1.2.0" against available "1.10.0" is flagged.
                component.Update = (moduleInfo == null) || (new Version(moduleInfo.Version) < new Version(component.Version));
                LogFile.WriteLine(string.Format("Module {0}: installed {1}, available {2}, update {3}", component.ModuleCode, moduleInfo == null ? "none" : moduleInfo.Version, component.Version, component.Update));
                bUpdate |= component.Update;

                if (component.Components != null)
                    bUpdate |= UpdatesAvailable(component.Components, company);
            }

            return (bUpdate);
        }

        public static void UpdateExpirationDates(Settings.Manifest manifest)
        {
            UpdateExpirationDates(manifest.Components);
        }

        private static void UpdateExpirationDates(Settings.Component[] components)
        {
            foreach (Settings.Component component in components)
            {
                // Only modules already present in the registry get a date; the rest are skipped,
                // though their children are still visited.
                if (RegistryKeys.GetModuleInfo(component.ModuleCode, Constants.Company) != null)
                {
                    // An absolute date wins; otherwise DaysToExpiration 30 gives today plus 30
                    // days, written with invariant culture as yyyy-MM-dd.
                    string sExpirationDate = component.AbsoluteExpirationDate ?? DateTime.Today.AddDays(component.DaysToExpiration).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    RegistryKeys.SetExpirationDate(component.ModuleCode, Constants.Company, sExpirationDate);
                    LogFile.WriteLine(string.Format("Module {0} expires {1}", component.ModuleCode, sExpirationDate));
                }

                if (component.Components != null)
                    UpdateExpirationDates(component.Components);
            }
        }

        public static Boolean CompanyModulesRunning()
        {
            foreach (Process process in Process.GetProcesses())
            {
                // Ordinal comparison makes the prefix match case-sensitive.
                if (process.ProcessName.StartsWith(Constants.CompanyPrefix, StringComparison.Ordinal))
                    return (true);
            }

            return (false);
        }

        public static Boolean UninstallPackage(ModuleInfo moduleInfo)
        {
            // Nothing installed counts as a successful removal.
            if (moduleInfo == null)
                return (true);

            // Runs a silent (/qn) msiexec uninstall by product code and blocks until it exits;
            // only exit code 0 counts as success.
            ProcessStartInfo processInfo = new ProcessStartInfo("msiexec.exe", string.Format("/x{0} /qn", moduleInfo.ProductCode));
            LogFile.WriteLine(string.Format("Uninstall string: {0}...", processInfo.Arguments));
            Process module = Process.Start(processInfo);
            module.WaitForExit();
            Boolean bStatus = (module.ExitCode == 0);
            LogFile.WriteLine(string.Format("Removal successful: {0}", bStatus));

            return (bStatus);
        }
    }
}
