/*
 * Reads and writes the registry entries that record the installed shell version and each module's
 * version, product code and expiration date. Every module lookup first reads the shell version,
 * because the module key path contains it; without that value no module counts as installed.
 * Program uses GetModuleInfo to compare versions and SetExpirationDate to store dates.
 */
using System;
using Microsoft.Win32;

namespace Welnotor.WinUpdate
{
    //
    // Installed product: HKLM\SOFTWARE\<company>\Illustrator, value LatestVersion (the shell version).
    // Installed module:  HKLM\SOFTWARE\<company>\Illustrator\<LatestVersion>\Modules\<module code>,
    //                    values LatestVersion, ProductCode and ExpirationDate.
    //
    static class RegistryKeys
    {
        private static string GetShellVersion(string company)
        {
            using (RegistryKey mainKey = Registry.LocalMachine.OpenSubKey(string.Format(Constants.MainKey, company)))
            {
                // Returns null when the key is missing or LatestVersion is not a string value.
                return ((mainKey == null) ? null : mainKey.GetValue(Constants.LatestVersionValue) as string);
            }
        }

        private static string GetModuleKeyName(string moduleCode, string company)
        {
            string sShellVersion = GetShellVersion(company);
            // No shell version means no module key can be named, which callers read as not
            // installed.
            if (sShellVersion == null)
                return (null);

            return (string.Format(Constants.ModuleKey, company, sShellVersion) + "\\" + moduleCode);
        }

        public static Boolean IsUpdate(string company)
        {
            // A recorded shell version means the product is already installed, so this run updates
            // rather than installs fresh.
            return (GetShellVersion(company) != null);
        }

        public static Boolean IsInstalled(string productCode)
        {
            // Checks the uninstall key under the given product code; presence alone counts as
            // installed.
            using (RegistryKey productKey = Registry.LocalMachine.OpenSubKey(Constants.UninstallKey + "\\" + productCode))
            {
                return (productKey != null);
            }
        }

        public static ModuleInfo GetModuleInfo(string moduleCode, string company)
        {
            string sModuleKey = GetModuleKeyName(moduleCode, company);
            if (sModuleKey == null)
                return (null);

            using (RegistryKey moduleKey = Registry.LocalMachine.OpenSubKey(sModuleKey))
            {
                // A module key without LatestVersion is treated as not installed, the same as a
                // missing key.
                if ((moduleKey == null) || (moduleKey.GetValue(Constants.LatestVersionValue) == null))
                    return (null);

                ModuleInfo moduleInfo = new ModuleInfo(moduleCode, (string)moduleKey.GetValue(Constants.LatestVersionValue), moduleKey.GetValue(Constants.ProductCodeValue) as string);
                // The expiration date is optional and stays null when unset.
                moduleInfo.ExpirationDate = moduleKey.GetValue(Constants.ExpirationDateValue) as string;
                return (moduleInfo);
            }
        }

        public static void SetExpirationDate(string moduleCode, string company, string sExpirationDate)
        {
            // Opened writable; the module key is expected to exist already, as Program calls this
            // only after GetModuleInfo returned a module.
            using (RegistryKey moduleKey = Registry.LocalMachine.OpenSubKey(GetModuleKeyName(moduleCode, company), true))
            {
                moduleKey.SetValue(Constants.ExpirationDateValue, sExpirationDate);
            }
        }
    }
}
