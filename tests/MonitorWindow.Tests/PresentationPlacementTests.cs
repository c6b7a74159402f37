/*
 * Tests PresentationPlacement and MonitorWindow.MinimumForWorkspace. A saved record must have
 * every field, integer values and values within range. Otherwise Valid refuses it and RectangleOf
 * throws. Fit enlarges the rectangle to the minimum size, caps it at the work area, and moves it
 * inside. StartupState keeps a minimized state only for a background start. MinimumForWorkspace
 * scales a base size, adds the window chrome, caps at the workspace, and rejects a scale outside
 * its range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class PresentationPlacementTests
{
    /// <summary>
    /// Builds a valid record; a key with a null value removes that field, and any other value
    /// replaces it.
    /// </summary>
    private static Dictionary<string, object> Record(string key = null, object value = null)
    {
        // state 1 and resume_state 2 are FormWindowState.Minimized and Maximized.
        var record = new Dictionary<string, object> { { "schema", 1 }, { "x", -20 }, { "y", 40 }, { "width", 800 }, { "height", 600 }, { "state", 1 }, { "resume_state", 2 } };
        if (key != null) { if (value == null) record.Remove(key); else record[key] = value; }
        return record;
    }

    [Fact]
    public void ValidAcceptsAWellFormedRecord()
    {
        Assert.True(PresentationPlacement.Valid(Record()));
        Assert.Equal(new Rectangle(-20, 40, 800, 600), PresentationPlacement.RectangleOf(Record()));
    }

    [Theory]
    [InlineData("height", null)]
    [InlineData("x", "12")]
    [InlineData("resume_state", 1)]
    [InlineData("width", 99)]
    [InlineData("y", 65537)]
    public void ValidRefusesAndRectangleOfThrows(string key, object value)
    {
        Assert.False(PresentationPlacement.Valid(Record(key, value)));
        Assert.Throws<ArgumentException>(() => PresentationPlacement.RectangleOf(Record(key, value)));
    }

    [Fact]
    public void FitRaisesToTheMinimumAndCapsAtTheWorkArea()
    {
        var work = new Rectangle(0, 0, 1000, 800);
        // The width of 50 is raised to the minimum of 200. The height of 900 is capped at 800,
        // which forces y from 20 to 0. x stays at 10.
        Assert.Equal(new Rectangle(10, 0, 200, 800), PresentationPlacement.Fit(new Rectangle(10, 20, 50, 900), work, new Size(200, 150)));
    }

    [Fact]
    public void FitPullsTheRectangleInsideWithLeftAndTopWinning()
    {
        var work = new Rectangle(0, 0, 1000, 800);
        // A 400x400 box at (900,700) would end at 1300,1100, so it moves to 600,400. At (-50,-60)
        // it moves to 0,0.
        Assert.Equal(new Rectangle(600, 400, 400, 400), PresentationPlacement.Fit(new Rectangle(900, 700, 400, 400), work, new Size(200, 150)));
        Assert.Equal(new Rectangle(0, 0, 400, 400), PresentationPlacement.Fit(new Rectangle(-50, -60, 400, 400), work, new Size(200, 150)));
    }

    [Fact]
    public void StartupStateKeepsMinimizedOnlyForABackgroundStart()
    {
        // For a background start the saved Minimized state is kept; otherwise resume_state 2 gives
        // Maximized.
        Assert.Equal(FormWindowState.Minimized, PresentationPlacement.StartupState(Record(), true));
        Assert.Equal(FormWindowState.Maximized, PresentationPlacement.StartupState(Record(), false));
    }

    [Fact]
    public void MinimumForWorkspaceScalesAddsChromeAndCaps()
    {
        // The expected 1366x977 is 1350x938 plus the 16x39 chrome. With a 1280x900 workspace the
        // result is capped at the workspace itself.
        Assert.Equal(new Size(1366, 977), MonitorWindow.MinimumForWorkspace(new Size(1920, 1040), 1.5, new Size(16, 39)));
        Assert.Equal(new Size(1280, 900), MonitorWindow.MinimumForWorkspace(new Size(1280, 900), 1.5, new Size(16, 39)));
    }

    [Theory]
    [InlineData(0.0)]
    [InlineData(8.5)]
    public void MinimumForWorkspaceRefusesAScaleOutsideTheRange(double scale)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => MonitorWindow.MinimumForWorkspace(new Size(1920, 1040), scale, new Size(16, 39)));
    }
}
