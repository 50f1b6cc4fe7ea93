/*
 * Records an auto-upgrade failure with a fixed name, category and event type. The payload holds
 * the creation time and the escaped details.
 */
using System.Collections.Generic;
using System.Web;

namespace Box.Metrics.Reporter.Metrics
{
    public class AutoUpgradeErrorMetric : Metric
    {
        public override string Name => "AutoUpgradeError";
        
        public override string Category => "bfo_metrics_autoupgrade";

        public override EventType EventType => EventType.UpgradeError;

        public string Details { get; set; }

        /// <summary>
        /// Always attributed to Component.AutoUpgrade, so callers pass no component.
        /// </summary>
        public AutoUpgradeErrorMetric() : base(Component.AutoUpgrade)
        {
        }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            data.Add("event_time", this.Created.ToString());
            // Details are JSON-escaped because they may hold free-form error text.
            data.Add("detail", HttpUtility.JavaScriptStringEncode(this.Details));
        }
    }
}
