/*
 * Checks that GDrive.DonePage tells the user the tab can be closed on success, and HTML-escapes
 * the error text on failure so that a script tag appears only escaped.
 */
using Xunit;

namespace GarreRo.Tests
{
    public class DrivePageTests
    {
        [Fact]
        public void DonePageSaysWhatHappenedAndEscapesTheError()
        {
            Assert.Contains("You can close this tab", GDrive.DonePage(true, null));
            var failed = GDrive.DonePage(false, "<script>alert(1)</script>");
            Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", failed);
            Assert.DoesNotContain("<script>", failed);
        }
    }
}
