using System.Windows.Media;

namespace Metric.UI;

/// <summary>Metric's brand colours: the tray icon's gradient runs from purple to blue.</summary>
public static class Branding
{
    public static readonly Color Blue = Color.FromRgb(0x3B, 0x82, 0xF6);
    public static readonly Color Purple = Color.FromRgb(0x8B, 0x5C, 0xF6);
}
