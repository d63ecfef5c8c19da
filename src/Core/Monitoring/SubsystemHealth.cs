namespace Metric.Core.Monitoring;

/// <summary>The rating of one part of the machine, with a short reason.</summary>
public sealed record SubsystemHealth(string Name, HealthRating Rating, string Detail);
