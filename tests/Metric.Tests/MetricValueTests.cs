/*
 * Checks MetricValue.Format's text for each unit, the precedence of Display text and of the
 * unavailable dash, and the clamping of Fraction for percent metrics.
 */
using System.Globalization;
using Metric.Core.Monitoring;

namespace Metric.Tests;

public class MetricValueTests
{
    /// <summary>
    /// The "0" format rounds 42.4 to 42. A clock of 3420 MHz divided by 1000 gives 3.42 GHz. A
    /// value of 7.8·1024³ is divided by 1024 three times, landing on GB. A value of 512 stays below
    /// 1024, so it shows whole bytes.
    /// </summary>
    [Theory]
    [InlineData(MetricType.CpuUsage, 42.4, "42%")]
    [InlineData(MetricType.CpuTemperature, 65.2, "65°C")]
    [InlineData(MetricType.GpuPower, 35, "35 W")]
    [InlineData(MetricType.CpuClock, 3420, "3.42 GHz")]
    [InlineData(MetricType.MemoryUsed, 7.8 * 1024 * 1024 * 1024, "7.8 GB")]
    [InlineData(MetricType.NetworkDown, 1.2 * 1024 * 1024, "1.2 MB/s")]
    [InlineData(MetricType.NetworkUp, 512, "512 B/s")]
    [InlineData(MetricType.NetworkPing, 12, "12 ms")]
    [InlineData(MetricType.CpuThreads, 16, "16")]
    public void Formats_each_unit(MetricType type, double raw, string expected)
    {
        // The invariant culture fixes the decimal separator as a dot, so "3.42 GHz" matches on any
        // machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, new MetricValue(type, raw).Format());
    }

    [Fact]
    public void Display_text_wins_and_unavailable_shows_a_dash()
    {
        Assert.Equal("OK", new MetricValue(MetricType.StorageHealth, 100, Display: "OK").Format());
        Assert.Equal("—", MetricValue.Unavailable(MetricType.CpuUsage).Format());
    }

    [Fact]
    public void Fraction_is_clamped_for_percent_and_NaN_otherwise()
    {
        Assert.Equal(0.5, new MetricValue(MetricType.CpuUsage, 50).Fraction);
        // 130 / 100 is 1.3, which is clamped to 1.
        Assert.Equal(1, new MetricValue(MetricType.CpuUsage, 130).Fraction);
        Assert.True(double.IsNaN(new MetricValue(MetricType.CpuTemperature, 50).Fraction));
    }
}
