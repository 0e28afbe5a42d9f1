/*
 * Runs the update window. OnLoad reads connection settings from an XML file or falls back to
 * built-in defaults, fetches the manifest and checks the installed components against it.
 * Depending on prompts and elevation, it then either closes the form or leaves it open. When the
 * form stays open, OnShown walks the manifest's component tree: it removes legacy products,
 * downloads each package that needs updating, checks its SHA-256 hash and installs it, with the
 * progress bar and status label tracking each step. The bExitApp flag is shared by the handlers
 * and decides whether a close asks the user first and whether it ends the process with exit code
 * 1.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Security.Principal;
using AlbeDex;

namespace Welnotor.WinUpdate
{
    /// <summary>
    /// Holds the connection settings that XmlSerializer reads from the settings file through these
    /// public fields. OnLoad fills in defaults when the file is absent or cannot be read.
    /// </summary>
    [Serializable]
    public class ConnectionSettings
    {
        public ConnectionType ConnectionType;

        public string UserName;
        public string Password;
        public string Server;
        public int Port;
        public Boolean Secure;

        public string Location;
        public string Manifest;
    }

    /// <summary>
    /// Holds shared names: the settings file, registry key and value names, and client-specific
    /// defaults used when no settings file exists.
    /// </summary>
    class Constants
    {
        public const string SettingsFile = "ConnectionSettings.xml";

        public const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"; 
        public const string DataSubkey = "Data";
        public const string BlockValue = "BlockAutoUpdate";
        public const string LatestVersionValue = "LatestVersion";
        public const string ProductCodeValue = "ProductCode";
        public const string ExpirationDateValue = "ExpirationDate";
        public const string UninstallStringValue = "UninstallString";

        /// <summary>
        /// Format strings: {0} takes the company name and {1}, in ModuleKey, a further key segment.
        /// </summary>
        public const string MainKey = @"SOFTWARE\{0}\Illustrator";
        public const string ModuleKey = @"SOFTWARE\{0}\Illustrator\{1}\Modules";

        // Client Specific Constants
        public const string Company = "DORDELOR";
        public const string CompanyPrefix = "GW";

        public const string SettingsServer = "s3.amazonaws.com";
        public const string SettingsLocation = "download.smartupdate";
        public const string SettingsManifest = "Manifest.xml";
        public const string PackageParameters = "BRAND=CL DISTRIBUTION=CL";
        public const Boolean ShellVersioning = true;
    }

    public partial class Main : Form
    {
        /// <summary>
        /// Totals for the updatable components. RetrieveComponentData adds to them, and they feed
        /// the confirmation dialog and the progress bar limits.
        /// </summary>
        private int iTotalComponents = 0;
        private long lTotalSize = 0;
        private ConnectionSettings settings;
        private Settings.Manifest manifest;
        /// <summary>
        /// The 1-based number of the component being downloaded or installed, shown as "n of total"
        /// in the status text.
        /// </summary>
        private int iComponent;
        /// <summary>
        /// While true, a user close asks for confirmation and OnClose ends the process with exit
        /// code 1. Each deliberate exit path sets it to false before calling Close.
        /// </summary>
        private Boolean bExitApp = true;

        /// <summary>
        /// Leaves settings null so OnLoad can tell whether reading the XML file worked.
        /// </summary>
        public Main()
        {
            InitializeComponent();
            lblVersion.Text = WelnotorWinUpdateAssembly.Version.ToString();

            settings = null;
        }

        /// <summary>
        /// Decides the run's path before the window appears. The form is left open only when
        /// updates exist and the process is already elevated, either with no prompts or after the
        /// user confirms. In that case OnShown does the work. Every other path sets bExitApp to
        /// false and closes, after any restart elevated or any refresh of expiration dates.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            if (File.Exists(Constants.SettingsFile))
            {
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(ConnectionSettings));
                    XmlTextReader xmlReader = new XmlTextReader(Constants.SettingsFile);
                    // With no resolver, the reader does not fetch external DTDs or entities named
                    // in the settings file.
                    xmlReader.XmlResolver = null;
                    settings = (ConnectionSettings)xmlSerializer.Deserialize(xmlReader);
                }
                catch (Exception ex)
                {
                    Program.LogFile.WriteLine(string.Format("{0} exception:{1}{2}", Constants.SettingsFile, Environment.NewLine, ex.Message));
                }
            }
            // Covers both a missing file and a failed read, whose exception has already been
            // logged.
            if (settings == null)
            {
                settings = new ConnectionSettings();
                settings.ConnectionType = ConnectionType.https;
                settings.Secure = true;
                settings.Server = Constants.SettingsServer;
                settings.Location = Constants.SettingsLocation;
                settings.Manifest = Constants.SettingsManifest;
            }

            Program.LogFile.WriteLine(string.Format("Connection type: {0}", settings.ConnectionType));
            Program.LogFile.WriteLine(string.Format("Connection secure: {0}", settings.Secure));
            Program.LogFile.WriteLine(string.Format("Connection server: {0}", settings.Server));
            Program.LogFile.WriteLine(string.Format("Connection location: {0}", settings.Location));
            Program.LogFile.WriteLine(string.Format("Connection manifest: {0}", settings.Manifest));

            // In quiet mode the splash is created and given a status but never shown.
            Splash splash = new Splash();
            if(!Program.QuietMode) splash.Show();
            splash.SetStatus(Program.rm.GetString("Connecting"));
            manifest = Program.GetManifest(settings);
            if (!Program.QuietMode) splash.Close();

            // A null manifest skips all update logic and goes straight to the normal close at the
            // end.
            if (manifest != null)
            {
                Text = Program.GetLocalizedString(manifest.StringTable.Title);

                Boolean bUpdate = Program.UpdatesAvailable(manifest.Components, Constants.Company);
                if (bUpdate)
                {
                    Program.LogFile.WriteLine("Updates available.");
                    if (Program.NoPrompt)
                    {
                        // Returning here skips the close at the end of OnLoad, so the form is
                        // shown and OnShown installs. When not elevated, the program is restarted
                        // elevated with no-prompt and culture switches added, and this instance
                        // then closes normally.
                        if (Program.IsElevated)
                        {
                            // We are already elevated, don't prompt for confirmation or file overwrites.
                            btnExit.Enabled = false;
                            return;
                        }
                        else
                        {
                            // We are not yet elevated, don't prompt for confirmation or file overwrites.
                            Program.RestartElevated(Program.CommandLine + "/np /c:" + Thread.CurrentThread.CurrentUICulture.Name);
                        }
                    }
                    else
                    {
                        // Adds up sizes and counts for the confirmation dialog. OnShown resets
                        // these totals before walking the tree again.
                        RetrieveComponentData(manifest.Components);

                        UpdateConfirmation ucForm = new UpdateConfirmation(manifest, iTotalComponents, lTotalSize);
                        ucForm.TopMost = true;
                        DialogResult response = ucForm.ShowDialog();

                        if (response == DialogResult.OK)
                        {
                            if (manifest.StringTable.RunningPrompt != null)
                            {
                                // Repeats for as long as any company module is running. Retry
                                // checks again, and Cancel closes without the exit prompt and
                                // without exit code 1.
                                while (Program.CompanyModulesRunning())
                                {
                                    if (MessageBox.Show(Program.GetLocalizedString(manifest.StringTable.RunningPrompt), Program.GetLocalizedString(manifest.StringTable.Title), MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
                                    {
                                        bExitApp = false;
                                        Close();
                                        return;
                                    }
                                }
                            }

                            Program.LogFile.WriteLine("Proceed with update.");
                            // Same elevation split as the no-prompt path: if already elevated,
                            // keep the form open for OnShown. Otherwise restart elevated and fall
                            // through to the normal close.
                            if (Program.IsElevated)
                            {
                                // We are already elevated, don't prompt for confirmation or file overwrites.
                                btnExit.Enabled = false;
                                return;
                            }
                            else
                            {
                                // We are not yet elevated, don't prompt for confirmation or file overwrites.
                                Program.RestartElevated(Program.CommandLine + "/np /c:" + Thread.CurrentThread.CurrentUICulture.Name);
                            }

                            if (!RegistryKeys.IsUpdate(Constants.Company))
                            {
                                Program.LogFile.WriteLine("Full install of all components in the manifest.");
                            }
                        }
                        else
                        {
                            Program.LogFile.WriteLine("Skip update, refresh expiration dates");
                            // Declining the update refreshes expiration dates only when
                            // RegistryKeys.IsUpdate reports an existing install.
                            if (RegistryKeys.IsUpdate(Constants.Company))
                                Program.UpdateExpirationDates(manifest);
                        }
                    }
                }
                else
                {
                    if (!Program.QuietMode) MessageBox.Show(Program.GetLocalizedString(manifest.StringTable.UpToDateText), Program.GetLocalizedString(manifest.StringTable.UpToDateCaption));
                }
            }

            // Clearing bExitApp first stops OnClosing from prompting and OnClose from forcing exit
            // code 1.
            bExitApp = false;
            Close();
        }

        /// <summary>
        /// Gets a package's size from a HEAD request's Content-Length. For any connection type
        /// other than https it returns 0. On failure it shows the error, closes the form and
        /// returns 0.
        /// </summary>
        private long GetPackageSize(Settings.Component component)
        {
            long lSize = 0;

            if (settings.ConnectionType == ConnectionType.https)
            {
                try
                {
                    HttpWebRequest webRequest = Program.CreateHttpWebRequest(settings, component.PackageServer, component.PackageLocation, component.PackageFile, "HEAD");
                    HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                    lSize = webResponse.ContentLength;
                    webResponse.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(component.PackageFile + " - " + ex.Message);
                    Close();
                }
            }

            return lSize;
        }

        /// <summary>
        /// Walks the component tree depth first. Only components marked Update are sized and
        /// counted, but children are visited whether or not their parent is marked.
        /// </summary>
        private void RetrieveComponentData(Settings.Component[] components)
        {
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i].Update)
                {
                    components[i].PackageSize = GetPackageSize(components[i]);
                    lTotalSize += components[i].PackageSize;
                    iTotalComponents++;
                }

                if (components[i].Components != null)
                    RetrieveComponentData(components[i].Components);
            }
        }

        /// <summary>
        /// Downloads one package to the temp folder under its PackageFile name and returns whether
        /// its Base64 SHA-256 matches component.Hash exactly. For any connection type other than
        /// https it downloads nothing and returns true.
        /// </summary>
        private async Task<Boolean> DownloadPackageAsync(Settings.Component component)
        {
            Boolean bStatus = true;
            string sLocalFile = Path.Combine(Path.GetTempPath(), component.PackageFile);

            lblStatus.Text = string.Format(Program.rm.GetString("DownloadModule"), iComponent, iTotalComponents,
                Environment.NewLine, Program.GetLocalizedString(component.Name));
            Refresh();

            Stream s;
            if (settings.ConnectionType == ConnectionType.https)
            {
                HttpWebRequest webRequest = Program.CreateHttpWebRequest(settings, component.PackageServer, component.PackageLocation, component.PackageFile, "GET");
                HttpWebResponse webResponse = (HttpWebResponse)await webRequest.GetResponseAsync();
                s = webResponse.GetResponseStream();
            }
            else
            {
                return (bStatus);
            }

            var buffer = new byte[2048];
            // FileMode.Create overwrites any file of the same name left in the temp folder.
            var fs = new FileStream(sLocalFile, FileMode.Create);
            while (true)
            {
                int iBytesRead = await s.ReadAsync(buffer, 0, buffer.Length);
                if (iBytesRead == 0)
                {
                    break;
                }
                await fs.WriteAsync(buffer, 0, iBytesRead);
                // Each read of up to 2048 bytes moves the bar one step, which matches the Maximum
                // that OnShown sets from the total size divided by 2048. DoEvents keeps the window
                // responsive between reads.
                progressIndicator.PerformStep();
                Application.DoEvents();
            }
            s.Close();
            fs.Close();

            lblStatus.Text = Program.rm.GetString("IntegrityCheck");
            // Both streams are closed above before this, so the file is complete when it is
            // hashed.
            string sHash = Crypt.GenerateHash(sLocalFile, false);
            if (sHash != component.Hash)
            {
                bStatus = false;
            }

            return (bStatus);
        }

        /// <summary>
        /// Removes the module's installed version through Program.UninstallPackage, using the
        /// registry details for the component's ModuleCode.
        /// </summary>
        private Boolean UninstallExistingVersion(Settings.Component component)
        {
            lblStatus.Text = string.Format(Program.rm.GetString("RemovePrevious"), Environment.NewLine, Program.GetLocalizedString(component.Name));
            Refresh();

            return (Program.UninstallPackage(RegistryKeys.GetModuleInfo(component.ModuleCode, Constants.Company)));
        }

        /// <summary>
        /// Runs the installer for one downloaded package and waits for it to finish. A runtime
        /// package runs its own file with the manifest's CommandLine. An msi package first removes
        /// the existing version, then runs msiexec with its arguments. Both run in the temp folder,
        /// where the package was saved.
        /// </summary>
        private Boolean InstallPackage(Settings.Component component)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo();

            lblStatus.Text = string.Format(Program.rm.GetString("InstallModule"), iComponent, iTotalComponents,
                Environment.NewLine, Program.GetLocalizedString(component.Name));
            Refresh();

            if (component.package == Settings.PackageType.runtime)
            {
                processInfo.WorkingDirectory = Path.GetTempPath();
                processInfo.FileName = Path.Combine(Path.GetTempPath(), component.PackageFile);
                processInfo.Arguments = string.Format("{0}", component.CommandLine);
            }
            else if (component.package == Settings.PackageType.msi)
            {
                UninstallExistingVersion(component);

                processInfo.WorkingDirectory = Path.GetTempPath();
                processInfo.FileName = "msiexec.exe";
                // Quotes are removed from the file name so it cannot break out of the quoted
                // argument. /passive shows progress without asking questions.
                processInfo.Arguments = string.Format("/i \"{0}\" /passive ALLUSERS=1 LANG={1}", (component.PackageFile ?? string.Empty).Replace("\"", string.Empty), Program.Language);
            }

            Process module = Process.Start(processInfo);
            module.WaitForExit();
            progressIndicator.PerformStep();
            Application.DoEvents();

            // A runtime package succeeds with exit code 0 or 1638 and an msi package only with 0.
            // Any other package type counts as failed.
            Boolean bStatus;
            if (component.package == Settings.PackageType.runtime)
                bStatus = (module.ExitCode == 0) || (module.ExitCode == 1638);
            else if (component.package == Settings.PackageType.msi)
                bStatus = (module.ExitCode == 0);
            else
                bStatus = false;

            return (bStatus);
        }

        /// <summary>
        /// Downloads every component marked Update, depth first in the same order as
        /// RetrieveComponentData, so iComponent follows the counted total.
        /// </summary>
        private async Task RetrieveComponentPackagesAsync(Settings.Component[] components)
        {
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i].Update)
                {
                    //
                    // Retrieve the component.
                    //
                    if (!await DownloadPackageAsync(components[i]))
                    {
                        MessageBox.Show(string.Format(Program.rm.GetString("DownloadError"), components[i].ModuleCode));
                        Close();
                        // Clearing Update makes InstallComponentPackages skip the package that
                        // failed its download or hash check.
                        components[i].Update = false;
                    }
                    // Counts a component whether or not its download worked, so the "n of total"
                    // text stays aligned.
                    iComponent++;
                }

                if (components[i].Components != null)
                    await RetrieveComponentPackagesAsync(components[i].Components);
            }

            lblStatus.Text = Program.rm.GetString("DownloadComplete");
        }

        /// <summary>
        /// Silently uninstalls each legacy product code found installed, optionally after an
        /// information prompt. The result is true only if every removal exits with 0, and it is
        /// also true when none are installed or the list is empty.
        /// </summary>
        private Boolean RemoveLegacyInstalls(Settings.Component[] components, Settings.Legacy[] legacy)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo();
            Boolean bStatus = true;

            Program.LogFile.WriteLine("Removal of legacy installs...");
            for (int i = 0; i < legacy.Length; i++)
            {
                Program.LogFile.WriteLine(string.Format("Checking product code {0}...", legacy[i].ProductCode));
                if (RegistryKeys.IsInstalled(legacy[i].ProductCode))
                {
                    Program.LogFile.WriteLine("Install found, proceed with removal...");
                    if (manifest.StringTable.LegacyPrompt != null)
                        MessageBox.Show(Program.GetLocalizedString(manifest.StringTable.LegacyPrompt), Program.GetLocalizedString(manifest.StringTable.Title), MessageBoxButtons.OK, MessageBoxIcon.Information);

                    lblStatus.Text = string.Format(Program.rm.GetString("RemovePrevious"), Environment.NewLine, Constants.Company);

                    processInfo.FileName = "msiexec.exe";
                    // /x uninstalls by product code and /qn runs it with no user interface.
                    processInfo.Arguments = string.Format("/x{0} /qn",legacy[i].ProductCode);
                    Program.LogFile.WriteLine(string.Format("Uninstall string: {0}...", processInfo.Arguments));
                    Process module = Process.Start(processInfo);
                    module.WaitForExit();
                    bStatus &= (module.ExitCode == 0);
                    Program.LogFile.WriteLine(string.Format("Removal successful: {0}", module.ExitCode == 0));
                }
                Program.LogFile.WriteLine(string.Format("Checking product code {0}...Done.", legacy[i].ProductCode));
            }
            Program.LogFile.WriteLine("Removal of legacy installs...Done.");

            return (bStatus);
        }

        /// <summary>
        /// Installs each component still marked Update, depth first. After a failure it shows the
        /// error and closes, yet still counts the component and carries on.
        /// </summary>
        private void InstallComponentPackages(Settings.Component[] components)
        {
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i].Update)
                {
                    //
                    // Install the component.
                    //
                    if (!InstallPackage(components[i]))
                    {
                        MessageBox.Show(string.Format(Program.rm.GetString("InstallError"), components[i].ModuleCode));
                        Close();
                    }
                    iComponent++;
                }

                if (components[i].Components != null)
                    InstallComponentPackages(components[i].Components);
            }

            lblStatus.Text = Program.rm.GetString("InstallComplete");
            Refresh();
        }

        /// <summary>
        /// Runs the whole update once the elevated window appears: legacy removal, downloads and
        /// then installs. Any exception is shown and the form closed.
        /// </summary>
        private async void OnShown(object sender, EventArgs e)
        {
            if (!bExitApp) return; // OnLoad closed the form: Mono still raises Shown.
            try
            {
                TopMost = true;

                progressIndicator.Style = ProgressBarStyle.Continuous;

                // Resets the totals because OnLoad may already have counted them for the
                // confirmation dialog. Counting again without a reset would double them.
                lTotalSize = 0;
                iTotalComponents = 0;
                RetrieveComponentData(manifest.Components);
                // If any legacy removal fails, the form closes with bExitApp still true, so the
                // process exits with code 1.
                if (!RemoveLegacyInstalls(manifest.Components, manifest.LegacyInfo))
                {
                    Close();
                    return;
                }

                //
                // Initialize progress indicator for component retrieval.
                //
                iComponent = 1;
                progressIndicator.Value = 0;
                // One step per 2048-byte read, plus one so the maximum is never 0. For example,
                // 5,000,000 bytes gives 2441 + 1 = 2442.
                progressIndicator.Maximum = (int)(lTotalSize / 2048) + 1;
                progressIndicator.Step = 1;
                await RetrieveComponentPackagesAsync(manifest.Components);

                //
                // Initialize progress indicator for component installation.
                //
                iComponent = 1;
                progressIndicator.Value = 0;
                // Installation advances one step per installed component, so the maximum is the
                // component count.
                progressIndicator.Maximum = iTotalComponents;
                progressIndicator.Step = 1;
                InstallComponentPackages(manifest.Components);

                // Enabling Exit is the only sign that the run has finished. OnLoad disabled it on
                // the elevated path.
                btnExit.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Close();
            }
        }

        /// <summary>
        /// A close through the Exit button is a normal finish: no prompt and no forced exit code.
        /// </summary>
        private void OnExitClick(object sender, EventArgs e)
        {
            bExitApp = false;
            Close();
        }

        /// <summary>
        /// The log is closed on every close. If bExitApp is still true, the close was not a normal
        /// finish and the process ends with exit code 1.
        /// </summary>
        private void OnClose(object sender, FormClosedEventArgs e)
        {
            Program.LogFile.Close();

            if (bExitApp)
                Environment.Exit(1);
        }

        /// <summary>
        /// Only a user-started close during an unfinished run asks for confirmation. Answering No
        /// cancels the close.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (bExitApp && e.CloseReason == CloseReason.UserClosing)
            {
                if (MessageBox.Show(Program.GetLocalizedString(manifest.StringTable.ExitPrompt), Program.GetLocalizedString(manifest.StringTable.Title), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    e.Cancel = true;
            }
        }
    }
}
