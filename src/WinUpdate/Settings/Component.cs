/*
 * Describes one installable package for XmlSerializer, including its kind, localized texts and
 * install data. Components can nest child Components to form a tree.
 */
using System;
using System.Xml.Serialization;

namespace Welnotor.WinUpdate.Settings
{
    [Serializable]
    public enum PackageType
    { 
        runtime,
        msi
    };

    [Serializable]
    public class Component
    {
        /// <summary>
        /// Written as an XML attribute whose text must match an enum member name exactly, such as
        /// runtime or msi.
        /// </summary>
        [XmlAttribute]
        public PackageType package;
        public LocalizedString[] Name;
        public string ModuleCode;
        public string PackageServer;
        public string PackageLocation;
        public string PackageFile;
        /// <summary>
        /// Kept out of both binary and XML serialization, so after loading it is 0 (and Update is
        /// false) until code sets it.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public Int64 PackageSize;
        public string Hash;
        public string Version;
        public string VersionDependency;
        public string ProductCode;
        public string CommandLine;
        public int DaysToExpiration;
        public string AbsoluteExpirationDate;
        public LocalizedString[] AdditionalInfo;
        [NonSerialized]
        [XmlIgnore]
        public bool Update;

        public Component[] Components;
    }
}
