/*
 * Four-step scale that rates a health state, from Excellent down to Poor.
 */
namespace Metric.Core.Monitoring;

public enum HealthRating { Excellent, Good, Fair, Poor }
