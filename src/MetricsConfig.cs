using System;

namespace Box.Metrics.Reporter
{
    /// <summary>
    /// Default intervals of the metrics service: how often the store is flushed, and how long a
    /// flush or a shutdown waits for the store's mutex.
    /// </summary>
    internal static class MetricsConfig
    {
        public static TimeSpan SendMetricIntervalMinutes { get; } = TimeSpan.FromMinutes(60);

        public static TimeSpan WaitIntervalMinutes { get; } = TimeSpan.FromMinutes(1);

        public static TimeSpan ShutdownWaitInterval { get; } = TimeSpan.FromSeconds(5);
    }
}
