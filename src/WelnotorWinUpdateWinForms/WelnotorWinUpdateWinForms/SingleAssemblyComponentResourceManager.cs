using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Welnotor.WinUpdate
{
    //
    // Reads a form's resources from this program's own assembly only: no satellite assembly is looked for.
    //
    public class SingleAssemblyComponentResourceManager : ComponentResourceManager
    {
        public SingleAssemblyComponentResourceManager(Type t) : base(t)
        {
        }

        protected override ResourceSet InternalGetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents)
        {
            return (base.InternalGetResourceSet(CultureInfo.InvariantCulture, createIfNotExists, tryParents));
        }
    }
}
