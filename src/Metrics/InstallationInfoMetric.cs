/*
 * An auto-upgrade metric whose event type is chosen by the caller. It shares the fixed name, the
 * category and the time-plus-detail payload used by AutoUpgradeErrorMetric.
 */
using System.Collections.Generic;
using System.Web;

namespace Box.Metrics.Reporter.Metrics
{
    public class InstallationInfoMetric : Metric
    {
        public override string Name => "InstallationInfo";
        
        public override string Category => "bfo_metrics_autoupgrade";

        public override EventType EventType { get; }

        public string Details { get; set; }

        /// <summary>
        /// The component is fixed to AutoUpgrade, and only the event type varies between instances.
        /// </summary>
        public InstallationInfoMetric(EventType type) : base(Component.AutoUpgrade)
        {
            this.EventType = type;
        }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            data.Add("event_time", this.Created.ToString());
            data.Add("detail", HttpUtility.JavaScriptStringEncode(this.Details));
        }
    }
}
