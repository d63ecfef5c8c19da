namespace Metric.Core.Monitoring;

/// <summary>Derives a 0–100 health score and per-subsystem ratings from a snapshot.</summary>
public static class PerformanceScore
{
    /// <summary>
    /// The score is a weighted mean of subsystem scores. CPU is always added, so the weight is at
    /// least 1. The other subsystems are added only when their readings exist.
    /// </summary>
    public static (int Score, HealthRating Rating, IReadOnlyList<SubsystemHealth> Details) Evaluate(MetricSnapshot s)
    {
        var details = new List<SubsystemHealth>();
        double total = 0, weight = 0;

        // CPU: penalized by high load and high temperature.
        double cpuLoad = s[MetricType.CpuUsage].Available ? s[MetricType.CpuUsage].Raw : 0;
        // A missing load counts as 0 and a missing temperature as NaN, and both of these score
        // 100.
        double cpuTemp = s[MetricType.CpuTemperature].Available ? s[MetricType.CpuTemperature].Raw : double.NaN;
        // For example, load 80 and temperature 80 give LoadScore 70 and TempScore 65, so 0.6·70 +
        // 0.4·65 = 68.
        double cpuScore = 0.6 * LoadScore(cpuLoad, 60, 100) + 0.4 * TempScore(cpuTemp, 95);
        Add("CPU", cpuScore, 1.0, DescribeThermal(cpuLoad, cpuTemp));

        // GPU
        if (s[MetricType.GpuUsage].Available || s[MetricType.GpuTemperature].Available)
        {
            double gl = s[MetricType.GpuUsage].Available ? s[MetricType.GpuUsage].Raw : 0;
            double gt = s[MetricType.GpuTemperature].Available ? s[MetricType.GpuTemperature].Raw : double.NaN;
            double gpuScore = 0.6 * LoadScore(gl, 60, 100) + 0.4 * TempScore(gt, 90);
            Add("GPU", gpuScore, 1.0, DescribeThermal(gl, gt));
        }

        // Memory: high usage is a pressure signal.
        if (s[MetricType.MemoryUsage].Available)
        {
            double mem = s[MetricType.MemoryUsage].Raw;
            // Memory pressure: climbs as usage approaches 100%.
            double memScore = LoadScore(mem, 70, 95);
            Add("Memory", memScore, 0.8, $"{mem:0}% used");
        }

        // Storage: nearly-full drives are a mild concern.
        if (s[MetricType.StorageUsage].Available)
        {
            double storage = s[MetricType.StorageUsage].Raw;
            double storageScore = LoadScore(storage, 75, 98);
            Add("Storage", storageScore, 0.6, $"{storage:0}% full");
        }

        // Cooling: thermal headroom of the hottest sensor.
        double peakTemp = Math.Max(s[MetricType.CpuTemperature].Available ? s[MetricType.CpuTemperature].Raw : 0,
                                   s[MetricType.GpuTemperature].Available ? s[MetricType.GpuTemperature].Raw : 0);
        if (peakTemp > 0)
            Add("Cooling", TempScore(peakTemp, 92), 0.7, $"Peak {peakTemp:0}°C");

        int score = weight > 0 ? (int)Math.Round(Math.Clamp(total / weight, 0, 100)) : 100;
        return (score, RatingFor(score), details);

        void Add(string name, double score, double w, string detail)
        {
            total += score * w;
            weight += w;
            details.Add(new SubsystemHealth(name, RatingFor(score), detail));
        }
    }

    /// <summary>
    /// 100 up to the soft threshold, then ramps linearly down to 40 at <paramref name="hardAt"/>
    /// and stays there beyond.
    /// </summary>
    private static double LoadScore(double load, double softFrom = 60, double hardAt = 100)
    {
        if (double.IsNaN(load)) return 100;
        if (load <= softFrom) return 100;
        if (load >= hardAt) return 40;          // sustained near-max load
        // For example, LoadScore(82.5, 70, 95) gives f = 0.5 and a score of 70.
        double f = (load - softFrom) / (hardAt - softFrom);
        return 100 - f * 60;
    }

    /// <summary>100 until 30 °C below the throttle limit, then ramps to 30 at/above the limit.</summary>
    private static double TempScore(double temp, double throttleAt)
    {
        // A reading at or below zero is treated as no reading.
        if (double.IsNaN(temp) || temp <= 0) return 100;
        double safeFrom = throttleAt - 30;     // ramp starts 30 °C below the throttle limit
        if (temp <= safeFrom) return 100;
        if (temp >= throttleAt) return 30;
        double f = (temp - safeFrom) / (throttleAt - safeFrom);
        return 100 - f * 70;
    }

    /// <summary>
    /// Thresholds are inclusive, so 85 is Excellent but 84.9 is Good.
    /// </summary>
    private static HealthRating RatingFor(double score) => score switch
    {
        >= 85 => HealthRating.Excellent,
        >= 70 => HealthRating.Good,
        >= 50 => HealthRating.Fair,
        _ => HealthRating.Poor
    };

    private static string DescribeThermal(double load, double temp)
    {
        string l = double.IsNaN(load) ? "" : $"{load:0}% load";
        string t = double.IsNaN(temp) ? "" : $"{temp:0}°C";
        return string.Join(" · ", new[] { l, t }.Where(x => x.Length > 0));
    }
}
