using System;
using System.Collections.Generic;

namespace Box.Metrics.Reporter.Metrics
{
    /// <summary>
    /// The base of every metric. Data is built anew on each read: the common category, component
    /// and event_type entries first, then the entries that the metric type adds.
    /// </summary>
    public abstract class Metric
    {
        public Component Component { get; }

        public DateTime Created { get; }

        public abstract string Name { get; }

        public abstract string Category { get; }

        public abstract EventType EventType { get; }

        public Dictionary<string, string> Data
        {
            get
            {
                var data = new Dictionary<string, string>
                {
                    { "category", this.Category },
                    { "component", this.Component.ToString() },
                    { "event_type", this.EventType.ToString() },
                };
                this.AddCustomData(data);
                return data;
            }
        }

        protected Metric(Component component)
        {
            this.Component = component;
            this.Created = DateTime.Now;
        }

        protected abstract void AddCustomData(Dictionary<string, string> data);
    }
}
