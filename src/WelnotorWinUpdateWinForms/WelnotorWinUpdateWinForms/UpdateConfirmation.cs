/*
 * Confirmation dialog listing the components flagged for update, with their count and total size
 * taken from the manifest's localized strings.
 */
using System.Windows.Forms;

namespace Welnotor.WinUpdate
{
    public partial class UpdateConfirmation : Form
    {
        public UpdateConfirmation(Settings.Manifest manifest, int iTotalComponents, long lTotalSize)
        {
            InitializeComponent();

            Text = Program.GetLocalizedString(manifest.StringTable.Title);
            lblTitle.Text = Text;
            btnSkip.Text = Program.GetLocalizedString(manifest.StringTable.SkipInstall);
            // The label's designer text is a format template: {0} gets the count and {1} the size
            // in KB rounded up, so 1 byte shows 1, 1024 shows 1 and 1025 shows 2.
            lblTotal.Text = string.Format(lblTotal.Text, iTotalComponents, (lTotalSize + 1023) / 1024);
            AddComponents(manifest.Components);
        }

        private void AddComponents(Settings.Component[] components)
        {
            foreach (Settings.Component component in components)
            {
                // Lists only flagged components, depth-first with each parent before its children.
                if (component.Update)
                {
                    lstComponents.Items.Add(string.Format("{0} {1}  {2}", Program.GetLocalizedString(component.Name), component.Version,
                        component.AdditionalInfo == null ? string.Empty : Program.GetLocalizedString(component.AdditionalInfo)));
                }

                // Children are visited even when their parent is not flagged, since a child may
                // need an update on its own.
                if (component.Components != null)
                    AddComponents(component.Components);
            }
        }
    }
}
