/*
 * A timing metric whose name is built from its event type. It reports the result, JSON-escaped
 * details and the total time.
 */
using System.Collections.Generic;
using System.Web;

namespace Box.Metrics.Reporter.Metrics
{
    public class AssetPerformanceMetric : Metric
    {
        public override string Name { get; }

        public override EventType EventType { get; }

        public double TotalTime { get; set; }

        public Result Result { get; set; }

        public string ResultDetails { get; set; }

        public AssetPerformanceMetric(Component component, EventType metricType) : base(component)
        {
            // For EventType.Download the name becomes "DownloadPerformanceMetric".
            this.Name = metricType + "PerformanceMetric";
            this.EventType = metricType;
        }

        public override string Category => "bfo_performance";

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            data.Add("result", this.Result.ToString());
            // JavaScriptStringEncode escapes quotes, backslashes and control characters so the
            // text can sit inside a JSON string.
            data.Add("result_details", HttpUtility.JavaScriptStringEncode(this.ResultDetails));
            // Uses current-culture formatting, so 1.5 may be written as "1,5" on some systems.
            data.Add("total_time", this.TotalTime.ToString());
        }
    }
}
