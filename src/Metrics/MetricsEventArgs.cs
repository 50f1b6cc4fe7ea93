/*
 * Event data for a finished action. It carries a success flag, details, a total time and the event
 * type of the action, all set through the constructor and changeable afterwards.
 */
using System;

namespace Box.Metrics.Reporter.Metrics
{
    public class MetricsEventArgs : EventArgs
    {
        public bool Result { get; set; }
        public string ResultDetails { get; set; }
        public double TotalTime { get; set; }
        public EventType Action { get; set; }

        public MetricsEventArgs(bool result, string resultDetails, double totalTime, EventType action)
        {
            this.Result = result;
            this.ResultDetails = resultDetails;
            this.TotalTime = totalTime;
            this.Action = action;
        }
    }
}
