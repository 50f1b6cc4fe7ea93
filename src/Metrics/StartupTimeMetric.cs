/*
 * Reports startup duration in a five-slot timing layout. The whole elapsed time goes in the first
 * slot and in total_time, and the other slots are zero.
 */
using System.Collections.Generic;
using System.Web;

namespace Box.Metrics.Reporter.Metrics
{
    public class StartupTimeMetric : Metric
    {
        public override string Name => "StartupTime";

        public override string Category => "bfo_performance";
        
        public override EventType EventType => EventType.Startup;

        public Result Result { get; set; }

        public string ResultDetails { get; set; }

        public System.TimeSpan ElapsedTime { get; set; }

        public StartupTimeMetric(Component component) : base(component)
        {
        }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            // Truncated to whole milliseconds, so an elapsed time of 2500.7 ms is sent as "2500".
            var elapsedTime = (int)this.ElapsedTime.TotalMilliseconds;
            data.Add("total_time", elapsedTime.ToString());
            // Only the first of the five timing slots carries a value, and time_2 to time_5 are
            // always "0".
            data.Add("time_1", elapsedTime.ToString());
            data.Add("time_2", "0");
            data.Add("time_3", "0");
            data.Add("time_4", "0");
            data.Add("time_5", "0");
            data.Add("result", this.Result.ToString());
            data.Add("result_details", HttpUtility.JavaScriptStringEncode(this.ResultDetails));
        }
    }
}
