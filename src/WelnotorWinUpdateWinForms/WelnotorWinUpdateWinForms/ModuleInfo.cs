/*
 * Plain record of a module's name, version, product code and expiration date strings.
 */
namespace Welnotor.WinUpdate
{
    public class ModuleInfo
    {
        public string Name;
        public string Version;
        public string ProductCode;
        /// <summary>
        /// The constructor leaves this null until assigned.
        /// </summary>
        public string ExpirationDate;
        public ModuleInfo(string sName, string sVersion, string sProductCode)
        {
            Name = sName;
            Version = sVersion;
            ProductCode = sProductCode;
        }
    }
}
