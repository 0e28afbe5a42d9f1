/*
 * Models the root of the update document: top-level Components, legacy product codes, and
 * per-culture interface texts.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Welnotor.WinUpdate.Settings
{
    [Serializable]
    public class Manifest
    {
        public Component[] Components;
        public StringTable StringTable;
        public Legacy[] LegacyInfo;
    };

    [Serializable]
    public class Legacy
    {
        public string ProductCode;
    }

    [Serializable]
    public class StringTable
    {
        public LocalizedString[] Title;
        public LocalizedString[] SkipInstall;
        public LocalizedString[] UpToDateText;
        public LocalizedString[] UpToDateCaption;
        public LocalizedString[] LegacyPrompt;
        public LocalizedString[] RunningPrompt;
        public LocalizedString[] ExitPrompt;
    }

    [Serializable]
    public class LocalizedString
    {
        /// <summary>
        /// The culture is an attribute and the text is the element's content, so one entry per
        /// culture sits in each array.
        /// </summary>
        [XmlAttribute]
        public string culture;
        [XmlText]
        public string Value;
    }
}
