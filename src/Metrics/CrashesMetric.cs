/*
 * Reports a crash with a fixed name and event type. It carries the result, escaped details and
 * elapsed time in whole milliseconds.
 */
using System.Collections.Generic;
using System.Web;

namespace Box.Metrics.Reporter.Metrics
{
    public class CrashesMetric : Metric
    {
        public override string Name => "Crashes";

        public override string Category => "bfo_performance";
        
        public override EventType EventType => EventType.Crash;

        public Result Result { get; set; }

        public string ResultDetails { get; set; }

        public System.TimeSpan ElapsedTime { get; set; }

        /// <summary>
        /// The component is supplied by the caller, unlike the auto-upgrade metrics.
        /// </summary>
        public CrashesMetric(Component component) : base(component)
        {
        }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            // The cast to int truncates toward zero, so 1.9 ms is sent as "1" and 2500.7 ms as
            // "2500".
            data.Add("total_time", ((int)this.ElapsedTime.TotalMilliseconds).ToString());
            data.Add("result", this.Result.ToString());
            data.Add("result_details", HttpUtility.JavaScriptStringEncode(this.ResultDetails));
        }
    }
}
