/*
 * Declares a serializable enumeration whose single member is https.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

using Welnotor.WinUpdate.Settings;

namespace Welnotor.WinUpdate
{
    [Serializable]
    public enum ConnectionType
    {
        https
    };
}
