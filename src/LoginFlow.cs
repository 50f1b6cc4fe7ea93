/*
 * Names the login mechanism that LoginFlowMetric writes into its result field.
 */
namespace Box.Metrics.Reporter
{
    public enum LoginFlow
    {
        IE11,
        WebView2
    }
}
