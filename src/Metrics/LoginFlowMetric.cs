/*
 * Reports which login mechanism was used, together with JSON-escaped details, under the LoginFlow
 * event type.
 */
using System.Collections.Generic;
using System.Web;

namespace Box.Metrics.Reporter.Metrics
{
    public class LoginFlowMetric : Metric
    {
        public override string Name => "LoginFlow";

        public override string Category => "bfo_performance";
        
        public override EventType EventType => EventType.LoginFlow;

        public LoginFlow LoginFlow { get; set; }

        public string Details { get; set; }

        public LoginFlowMetric(Component component) : base(component)
        {
        }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            // The enum name, for example "WebView2", fills the result field instead of a Result
            // value.
            data.Add("result", this.LoginFlow.ToString());
            data.Add("result_details", HttpUtility.JavaScriptStringEncode(this.Details));
        }
    }
}
