/*
 * Builds the Main form and checks that its controls get their text, positions and sizes from the
 * form's resources, and that the version label shows the assembly version.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Welnotor.WinUpdate.Tests
{
    public class FormTests
    {
        [Fact]
        public void MainFormIsLaidOutFromItsResources()
        {
            using (Main main = new Main())
            {
                Control btnExit = main.Controls["btnExit"];
                Assert.Equal("Exit", btnExit.Text);
                Assert.Equal(new Point(313, 96), btnExit.Location);
                Assert.Equal(new Size(376, 20), main.Controls["progressIndicator"].Size);
                Assert.Equal(new Size(400, 133), main.ClientSize);
                // Controls["name"] looks only at direct children, so lblVersion is reached through
                // panel1.
                Assert.Equal(WelnotorWinUpdateAssembly.Version.ToString(), main.Controls["panel1"].Controls["lblVersion"].Text);
            }
        }
    }
}
