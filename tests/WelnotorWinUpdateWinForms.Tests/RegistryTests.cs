/*
 * Tests the registry readers and writers against Mono's file-backed registry in a folder of this
 * class's own, set once before the first test. The constructor runs before each test and deletes
 * the company tree and the uninstall tree, so every test starts with neither. Install writes the
 * values that mark a module as installed at a version, under the product version "5.0". Component
 * builds manifest entries with optional children.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Welnotor.WinUpdate.Tests
{
    public class RegistryTests
    {
        static RegistryTests()
        {
            // Mono keeps the registry in files: this class's own folder, never the machine's.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "WelnotorWinUpdateTests-" + Guid.NewGuid().ToString("N")));
        }

        public RegistryTests()
        {
            Program.LogFile = Program.LogFile ?? StreamWriter.Null;
            // With false, a missing key is not an error, so the first test can run on an empty
            // registry.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + Constants.Company, false);
            Registry.LocalMachine.DeleteSubKeyTree(Constants.UninstallKey, false);
        }

        private static void Install(string sModuleCode, string sVersion)
        {
            // The main key records "5.0" as the latest version; the module key is written under
            // that version, holding the module's own version.
            using (RegistryKey mainKey = Registry.LocalMachine.CreateSubKey(string.Format(Constants.MainKey, Constants.Company)))
                mainKey.SetValue(Constants.LatestVersionValue, "5.0");
            using (RegistryKey moduleKey = Registry.LocalMachine.CreateSubKey(string.Format(Constants.ModuleKey, Constants.Company, "5.0") + "\\" + sModuleCode))
                moduleKey.SetValue(Constants.LatestVersionValue, sVersion);
        }

        private static Settings.Component Component(string sModuleCode, string sVersion, params Settings.Component[] children)
        {
            // A component without children gets null Components, not an empty array.
            return new Settings.Component { ModuleCode = sModuleCode, Version = sVersion, Components = children.Length == 0 ? null : children };
        }

        [Fact]
        public void UpdatesAvailableFlagsMissingAndOlderModulesNestedIncluded()
        {
            Install("OLD", "1.9.0");
            Install("SAME", "2.0.0");
            Install("CHILD", "3.0.0");
            Settings.Component missing = Component("MISSING", "1.0.0");
            // Versions compare by number, not text: 1.9.0 is older than 1.10.0, though "1.10.0"
            // sorts first as a string.
            Settings.Component older = Component("OLD", "1.10.0");
            Settings.Component child = Component("CHILD", "3.0.1");
            // SAME matches its installed version, but its child CHILD is 3.0.0 installed against
            // 3.0.1, so nested components are checked too.
            Settings.Component same = Component("SAME", "2.0.0", child);

            Assert.True(Program.UpdatesAvailable(new[] { missing, older, same }, Constants.Company));
            // MISSING has no registry key at all and is flagged as well.
            Assert.True(missing.Update);
            Assert.True(older.Update);
            Assert.False(same.Update);
            Assert.True(child.Update);

            // Both versions match what is installed, so nothing is flagged and false is returned.
            Assert.False(Program.UpdatesAvailable(new[] { Component("SAME", "2.0.0"), Component("OLD", "1.9.0") }, Constants.Company));
        }

        [Fact]
        public void IsUpdateAndIsInstalledReadTheRegistry()
        {
            Assert.False(RegistryKeys.IsUpdate(Constants.Company));
            Assert.False(RegistryKeys.IsInstalled("{LEGACY}"));

            Install("CORE", "1.0.0");
            // CreateSubKey returns an open key; it is only needed to exist.
            Registry.LocalMachine.CreateSubKey(Constants.UninstallKey + "\\{LEGACY}").Close();

            Assert.True(RegistryKeys.IsUpdate(Constants.Company));
            Assert.True(RegistryKeys.IsInstalled("{LEGACY}"));
        }

        [Fact]
        public void UpdateExpirationDatesWritesInstalledModulesOnly()
        {
            Install("RELATIVE", "1.0.0");
            Install("ABSOLUTE", "1.0.0");
            Settings.Component absolute = Component("ABSOLUTE", "1.0.0");
            absolute.AbsoluteExpirationDate = "2030-01-31";
            Settings.Component relative = Component("RELATIVE", "1.0.0", absolute, Component("MISSING", "1.0.0"));
            // Ten days from today, e.g. 2030-01-01 gives 2030-01-11 written as yyyy-MM-dd.
            relative.DaysToExpiration = 10;

            Program.UpdateExpirationDates(new Settings.Manifest { Components = new[] { relative } });

            Assert.Equal(DateTime.Today.AddDays(10).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), RegistryKeys.GetModuleInfo("RELATIVE", Constants.Company).ExpirationDate);
            Assert.Equal("2030-01-31", RegistryKeys.GetModuleInfo("ABSOLUTE", Constants.Company).ExpirationDate);
            // MISSING is not installed, so no date is written and no module info is found.
            Assert.Null(RegistryKeys.GetModuleInfo("MISSING", Constants.Company));
        }
    }
}
