using System.Drawing;
using Caldevel.Capture;

namespace Caldevel.Tests;

public class CaptureTests
{
    [Fact]
    public void NamesTheTopmostWindowUnderTheCentreOfTheArea()
    {
        // Topmost first: a small window overlapping the area's corner, the editor under its
        // centre, a browser behind both.
        var snapshot = new List<SnappedWindow>
        {
            new(new Rectangle(0, 0, 120, 120), "Tool"),
            new(new Rectangle(100, 100, 800, 600), "Cursor"),
            new(new Rectangle(0, 0, 1920, 1080), "chrome"),
        };

        Assert.Equal("Cursor", PhysicalWindow.ProgramNameAt(snapshot, new Rectangle(50, 50, 400, 300)));
        Assert.Null(PhysicalWindow.ProgramNameAt(snapshot, new Rectangle(2000, 0, 200, 200)));
    }
}
