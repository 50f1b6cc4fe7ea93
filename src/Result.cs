/*
 * The outcome that metrics write into their "result" field through ToString.
 */
namespace Box.Metrics.Reporter
{
    public enum Result
    {
        Success,
        Error
    }
}
