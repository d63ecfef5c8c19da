namespace Metric.Core.Monitoring;

/// <summary>A fixed-size ring of the newest samples of one metric.</summary>
public sealed class MetricHistory
{
    private readonly double[] _samples;
    private int _next;
    private int _count;

    public MetricHistory(int capacity) => _samples = new double[capacity];

    public void Add(double value)
    {
        _samples[_next] = value;
        _next = (_next + 1) % _samples.Length;
        if (_count < _samples.Length) _count++;
    }

    /// <summary>Copies the newest samples that fit, oldest first, and returns how many.</summary>
    public int CopyTo(Span<double> destination)
    {
        int n = Math.Min(_count, destination.Length);
        int start = _next - n + _samples.Length;
        for (int i = 0; i < n; i++)
            destination[i] = _samples[(start + i) % _samples.Length];
        return n;
    }
}
