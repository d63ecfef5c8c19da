/*
 * Severity levels for log messages, ordered from Debug up to Error.
 */
namespace Metric.Services;

public enum LogLevel { Debug, Info, Warn, Error }
