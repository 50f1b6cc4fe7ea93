/*
 * Contract implemented by MetricsService. Start and Stop control periodic flushing, the Record
 * methods write to the local metrics store, and the Send methods post one metric over HTTP.
 */
using System.Net.Http;
using Box.Metrics.Reporter.Metrics;

namespace Box.Metrics.Reporter
{
    public interface IMetricsService
    {
        bool Initialized { get; }
        Component Component { get; }
        void Start(int sendMetricsIntervalMinutes);
        void Stop();
        void RecordSingleMetricAsync(Metric metricData);
        void RecordSingleMetric(Metric metricData);
        void SendSingleMetricAsync(Metric metricData, HttpClient httpClient = null);
        void SendSingleMetric(Metric metricData, HttpClient httpClient = null);
    }
}
