using System.Collections.Concurrent;

namespace Metric.Services;

public enum LogLevel { Debug, Info, Warn, Error }
