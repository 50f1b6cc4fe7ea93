/*
 * Identifies the Office application, or the auto-upgrader, that a metric comes from.
 */
namespace Box.Metrics.Reporter
{
    public enum Component
    {
        Word,
        Excel,
        PowerPoint,
        Outlook,
        AutoUpgrade
    }
}
