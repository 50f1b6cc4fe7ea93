/*
 * Reports a user action named by the caller. Its name, event_type field and timing fields all
 * derive from the two constructor arguments.
 */
using System.Collections.Generic;
using System.Web;

namespace Box.Metrics.Reporter.Metrics
{
    public class UserActionMetric : Metric
    {
        public override string Name { get; }

        public override EventType EventType { get; }

        public Result Result { get; set; }

        public string ResultDetails { get; set; }

        private string UserAction { get; set; }

        private double TimeToProcessUserAction { get; set; }

        /// <summary>
        /// The action string becomes both the metric name and the event_type value. For example,
        /// "Share" with 120.5 gives Name "Share", event_type "Share", and total_time and time_1
        /// both "120.5".
        /// </summary>
        public UserActionMetric(Component component, string userAction, double timeToProcessUserAction) : base(component)
        {
            this.Name = userAction;
            this.EventType = EventType.UserAction;
            this.UserAction = userAction;
            this.TimeToProcessUserAction = timeToProcessUserAction;
        }

        public override string Category => "bfo_performance";

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            data.Add("result", this.Result.ToString());
            data.Add("result_details", HttpUtility.JavaScriptStringEncode(this.ResultDetails));
            data.Add("total_time", this.TotalTime().ToString());
            // The indexer is used so that an existing event_type or time_1 entry is replaced,
            // whereas Add would throw on a duplicate key.
            data["event_type"] = this.UserAction;
            data["time_1"] = this.TimeToProcessUserAction.ToString();
        }

        /// <summary>
        /// Returns the processing time unchanged, so total_time and time_1 always match.
        /// </summary>
        private double TotalTime()
        {
            return this.TimeToProcessUserAction;
        }
    }
}
