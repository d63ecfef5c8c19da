/*
 * Maps each metric category to a glyph parsed once from path markup drawn in a 24×24 box. Callers
 * share those frozen geometries.
 */
using System.Windows.Media;
using Metric.Core.Monitoring;

namespace Metric.UI.Controls;

/// <summary>A small line glyph (24×24) for each metric category.</summary>
public static class CategoryIcon
{
    private static readonly Dictionary<MetricCategory, Geometry> s_icons = new()
    {
        [MetricCategory.Cpu] = Frozen("M7 7 H17 V17 H7 Z M10 3 V7 M14 3 V7 M10 17 V21 M14 17 V21 M3 10 H7 M3 14 H7 M17 10 H21 M17 14 H21"),
        [MetricCategory.Gpu] = Frozen("M3 7 H21 V17 H3 Z M6 17 V20 M7 10 H11 V14 H7 Z M14 10 H18 M14 14 H18"),
        [MetricCategory.Memory] = Frozen("M4 8 H20 V16 H4 Z M7 16 V19 M11 16 V19 M15 16 V19 M7 11 V13 M11 11 V13 M15 11 V13"),
        [MetricCategory.Storage] = Frozen("M4 6 H20 V18 H4 Z M4 12 H20 M15 9 H17 M15 15 H17"),
        [MetricCategory.Network] = Frozen("M8 20 V4 M4 8 L8 4 L12 8 M16 4 V20 M12 16 L16 20 L20 16"),
        [MetricCategory.Battery] = Frozen("M3 8 H19 V16 H3 Z M19 11 H21 V13 H19 M6 11 V13 M9 11 V13"),
        [MetricCategory.System] = Frozen("M12 3 A9 9 0 1 0 12.01 3 M12 7 V12 L15 14"),
    };

    /// <summary>
    /// A category missing from the table throws KeyNotFoundException.
    /// </summary>
    public static Geometry For(MetricCategory category) => s_icons[category];

    private static Geometry Frozen(string data)
    {
        var geometry = Geometry.Parse(data);
        // A frozen geometry is read-only and can be used from any thread, so every badge can reuse
        // the one instance.
        geometry.Freeze();
        return geometry;
    }
}
