/*
 * Builds one widget entry from a metric item and the appearance settings. The entry is a
 * horizontal row of optional icon, optional label, value and optional sparkline, with an optional
 * progress bar stacked under it. Icon, value, graph and bar take their colour from a binding to
 * the item's Brush, and the value text binds to ValueText, so all of them follow the view model.
 * The label and the bar's track follow theme resources instead. The sparkline gets data only when
 * RefreshGraph is called.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Metric.Core.Configuration;
using Metric.Core.Monitoring;
using Metric.UI.ViewModels;

namespace Metric.UI.Controls;

/// <summary>One metric on the widget: icon, label, value, and the graph and bar the metric asks for.</summary>
public sealed class MetricBadge : UserControl
{
    private readonly MetricItemViewModel _item;
    private readonly Sparkline? _spark;

    public MetricBadge(MetricItemViewModel item, AppearanceSettings appearance)
    {
        _item = item;
        FontFamily = new FontFamily(appearance.FontFamily);
        FontSize = appearance.FontSize;
        // Any option not listed here gets SemiBold.
        FontWeight = appearance.FontWeight switch
        {
            FontWeightOption.Thin => FontWeights.Thin,
            FontWeightOption.Light => FontWeights.Light,
            FontWeightOption.Regular => FontWeights.Normal,
            FontWeightOption.Bold => FontWeights.Bold,
            _ => FontWeights.SemiBold
        };
        Padding = new Thickness(appearance.Padding);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // The icon shows only when all three conditions hold: icons are on, the style isn't None,
        // and the item wants its icon.
        if (appearance.ShowIcons && appearance.IconStyle != IconStyle.None && item.ShowIcon)
        {
            var icon = new Path
            {
                Data = CategoryIcon.For(item.Category), Width = FontSize, Height = FontSize, Stretch = Stretch.Uniform,
                StrokeThickness = 1.4, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            icon.SetBinding(Shape.StrokeProperty, BrushBinding());
            // In Filled style the Fill is bound as well. Otherwise Fill stays unset and only the
            // outline draws.
            if (appearance.IconStyle == IconStyle.Filled) icon.SetBinding(Shape.FillProperty, BrushBinding());
            row.Children.Add(icon);
        }

        if (item.ShowLabel)
        {
            var label = new TextBlock { Text = item.Label, Opacity = 0.75, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            // The label follows the theme's taskbar text colour rather than the item's Brush.
            label.SetResourceReference(TextBlock.ForegroundProperty, "Metric.TaskbarText");
            row.Children.Add(label);
        }

        // The value keeps a minimum width so the strip doesn't jitter as digits change.
        var value = new TextBlock { MinWidth = appearance.FontSize * 3 * item.SizeScale, VerticalAlignment = VerticalAlignment.Center };
        // The value text and its colour both come from the item, so they change as the view model
        // updates.
        value.SetBinding(TextBlock.TextProperty, new Binding(nameof(MetricItemViewModel.ValueText)) { Source = item });
        value.SetBinding(TextBlock.ForegroundProperty, BrushBinding());
        row.Children.Add(value);

        if (item.ShowGraph)
        {
            // The sparkline is created only when the item asks for a graph. Otherwise the field
            // stays null, and RefreshGraph returns early.
            _spark = new Sparkline
            {
                Width = appearance.GraphWidth, Height = appearance.GraphHeight, StrokeThickness = 1.2,
                Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            _spark.SetBinding(Sparkline.StrokeProperty, BrushBinding());
            row.Children.Add(_spark);
        }

        var stack = new StackPanel();
        stack.Children.Add(row);
        if (item.ShowProgressBar)
        {
            // The bar sits under the row, and its thickness comes from the appearance settings.
            var bar = new ProgressPill { Height = appearance.ProgressBarThickness, Margin = new Thickness(0, 3, 0, 0) };
            bar.SetResourceReference(ProgressPill.TrackProperty, "Metric.Track");
            bar.SetBinding(ProgressPill.FractionProperty, new Binding(nameof(MetricItemViewModel.Fraction)) { Source = item });
            bar.SetBinding(ProgressPill.FillProperty, BrushBinding());
            stack.Children.Add(bar);
        }
        Content = stack;
    }

    /// <summary>
    /// Each call makes a new binding to the item's Brush, for the icon, value, graph and bar.
    /// </summary>
    private Binding BrushBinding() => new(nameof(MetricItemViewModel.Brush)) { Source = _item };

    /// <summary>Feeds the sparkline the item's latest history.</summary>
    public void RefreshGraph()
    {
        if (_spark is null) return;
        // Percent metrics draw on a fixed 0 to 100 scale, so CPU at 20–30% stays low in the graph.
        // Other units pass null bounds, which makes a rate between 1 and 5 MB/s span the full
        // height.
        bool percent = _item.Type.Unit() == MetricUnit.Percent;
        _spark.SetData(_item.HistoryBuffer, _item.HistoryCount, percent ? 0 : null, percent ? 100 : null);
    }
}
