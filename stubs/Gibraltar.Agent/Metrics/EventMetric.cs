// Stand-in for the Loupe agent (Gibraltar.Agent.Metrics): keeps what is recorded in memory and sends nothing.
#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Gibraltar.Agent.Metrics;

public enum SummaryFunction
{
    Average,
    Count,
    Latest
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
public sealed class EventMetricAttribute(string metricsSystem, string metricCategoryName, string counterName) : Attribute
{
    public string MetricsSystem { get; } = metricsSystem;
    public string MetricCategoryName { get; } = metricCategoryName;
    public string CounterName { get; } = counterName;
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
public sealed class EventMetricValueAttribute(string name, SummaryFunction summaryFunction, string? unitCaption = null) : Attribute
{
    public string Name { get; } = name;
    public SummaryFunction SummaryFunction { get; } = summaryFunction;
    public string? Units { get; set; } = unitCaption;
    public string? Caption { get; set; }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
public sealed class EventMetricInstanceNameAttribute : Attribute
{
}

public sealed record EventMetricSample(DateTimeOffset Timestamp, string MetricName, string? InstanceName, IReadOnlyDictionary<string, object?> Values);

/// <summary>
/// Records event metric samples from objects whose type carries <see cref="EventMetricAttribute"/>; the most recent <see cref="MaxSamples"/> are kept in memory.
/// </summary>
public static class EventMetric
{
    public const int MaxSamples = 10000;
    private static readonly LinkedList<EventMetricSample> samples = new();

    public static void Write(object metricData)
    {
        ArgumentNullException.ThrowIfNull(metricData);

        var type = metricData.GetType();
        var metric = type.GetCustomAttribute<EventMetricAttribute>() ?? throw new ArgumentException($"{type.Name} has no EventMetric attribute.", nameof(metricData));

        string? instanceName = null;
        var values = new Dictionary<string, object?>();
        foreach (var member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var value = member is PropertyInfo p && p.GetIndexParameters().Length == 0 ? p.GetValue(metricData) : member is FieldInfo f ? f.GetValue(metricData) : null;
            if (member.GetCustomAttribute<EventMetricInstanceNameAttribute>() != null)
                instanceName = value?.ToString();

            var valueAttr = member.GetCustomAttribute<EventMetricValueAttribute>();
            if (valueAttr != null)
                values[valueAttr.Name] = value;
        }

        lock (samples)
        {
            samples.AddLast(new EventMetricSample(DateTimeOffset.Now, $"{metric.MetricsSystem}.{metric.MetricCategoryName}.{metric.CounterName}", instanceName, values));
            if (samples.Count > MaxSamples)
                samples.RemoveFirst();
        }
    }

    public static IReadOnlyList<EventMetricSample> GetSamples()
    {
        lock (samples)
            return [.. samples];
    }
}
