/*
 * Checks where ComputeTaskbarRect places the widget on a horizontal and a vertical taskbar:
 * centred across the bar's thickness and ending just short of the tray.
 */
using System.Drawing;
using Metric.Core.Configuration;
using Metric.Interop;

namespace Metric.Tests;

public class TaskbarHelperTests
{
    [Fact]
    public void Horizontal_taskbar_docks_centred_and_clear_left_of_the_tray()
    {
        var bar = new Rectangle(0, 1040, 1920, 40);
        var taskbar = new TaskbarInfo(true, bar, TaskbarEdge.Bottom, 0, new Rectangle(1700, 1040, 220, 40));

        // y = 1040 + (40 − 30) / 2 = 1045 and x = 1700 − 200 − 8 = 1492, leaving an 8-pixel gap
        // before the tray. With no tray, x = 1920 − 200 − 8 = 1712.
        Assert.Equal(new Rectangle(1492, 1045, 200, 30), TaskbarHelper.ComputeTaskbarRect(taskbar, 200, 30));
        // Without a tray the widget sits at the far end.
        Assert.Equal(new Rectangle(1712, 1045, 200, 30),
            TaskbarHelper.ComputeTaskbarRect(taskbar with { TrayRect = Rectangle.Empty }, 200, 30));
    }

    [Fact]
    public void Vertical_taskbar_docks_centred_and_clear_above_the_tray()
    {
        var taskbar = new TaskbarInfo(true, new Rectangle(0, 0, 60, 1080), TaskbarEdge.Left, 0, new Rectangle(0, 900, 60, 180));

        // x = (60 − 50) / 2 = 5 and y = 900 − 100 − 8 = 792, with the same 8-pixel gap above the
        // tray.
        Assert.Equal(new Rectangle(5, 792, 50, 100), TaskbarHelper.ComputeTaskbarRect(taskbar, 50, 100));
    }
}
