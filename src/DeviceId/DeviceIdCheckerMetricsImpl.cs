/*
 * Reports device-id events as metrics that are posted straight to the HTTP endpoint through
 * MetricsService.SendSingleMetricAsync. They are not written to the local store. Each public
 * method picks an EventType and a result value and passes both to RecordMetric. The caller's
 * source file path, which the compiler fills in through CallerFilePath, becomes the result_details
 * field. The metric carries the component of the service it was built with.
 */
using Box.Desktop.DeviceId;
using Box.Metrics.Reporter.Metrics;
using Box.GlobalLibrary;
using System.Runtime.CompilerServices;

namespace Box.Metrics.Reporter.DeviceId
{
    public class DeviceIdCheckerMetricsImpl : DeviceIdCheckerMetrics
    {
        /// <summary>
        /// Supplies both the component stamped on every metric and the fire-and-forget send path.
        /// </summary>
        private readonly MetricsService metricsService;

        public DeviceIdCheckerMetricsImpl(MetricsService metricsService)
        {
            this.metricsService = metricsService;
        }

        /// <summary>
        /// The old device id is sent as the result. The path of the calling source file is sent as
        /// the details.
        /// </summary>
        public override void RecordDeviceIdChanged(string oldDeviceId, [CallerFilePath] string filePath = null)
        {
            RecordMetric(EventType.DeviceIdChanged, oldDeviceId, filePath);
        }

        public override void RecordDeviceIdGeneratorError(string errorInfo, [CallerFilePath] string filePath = null)
        {
            RecordMetric(EventType.DeviceIdError, errorInfo, filePath);
        }

        /// <summary>
        /// The installation id comes from the registry. If it cannot be read, MetricsHelper returns
        /// a fresh random GUID, so the reported value is not repeatable.
        /// </summary>
        public override void RecordNewDeviceIdCreated([CallerFilePath] string filePath = null)
        {
            string installationId = MetricsHelper.GetInstallationId();

            RecordMetric(EventType.DeviceIdNew, installationId, filePath);
        }

        public override void RecordCheckSkippedNewerVersionFound([CallerFilePath] string filePath = null)
        {
            // No result value applies here, so an empty string is sent with the caller's file
            // path.
            RecordMetric(EventType.DeviceIdNewerVersionFound, "", filePath);
        }

        /// <summary>
        /// The third parameter is named details, but every caller passes its CallerFilePath value
        /// into it.
        /// </summary>
        private void RecordMetric(EventType type, string result = "", string details = "")
        {
            var metric = new DeviceIdMetric(metricsService.Component, type)
            {
                Result = result,
                Details = details,
            };

            // The send is queued on the thread pool and not awaited. The log line below therefore
            // runs before the request finishes, and send failures are only logged inside
            // MetricsService.
            metricsService.SendSingleMetricAsync(metric);
            Logging.LogInfo($"Recorded {metric.EventType} metric.");
        }

        /// <summary>
        /// The metric name is fixed to "DeviceId", and the event type is chosen per call, so all
        /// device-id events share one name.
        /// </summary>
        private class DeviceIdMetric : Metric
        {
            public override string Name => "DeviceId";

            public override string Category => "bfo_performance";

            public override EventType EventType { get; }

            public string Result { get; set; }

            public string Details { get; set; }

            public DeviceIdMetric(Component component, EventType type) : base(component)
            {
                this.EventType = type;
            }

            /// <summary>
            /// Result and Details must be non-null here, because ToString is called on each.
            /// </summary>
            protected override void AddCustomData(System.Collections.Generic.Dictionary<string, string> data)
            {
                data.Add("result", this.Result.ToString());
                data.Add("result_details", this.Details.ToString());
            }
        }
    }
}
