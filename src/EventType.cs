/*
 * Lists the event kinds a metric can carry. Some metric classes fix one kind, while others take it
 * from their caller.
 */
namespace Box.Metrics.Reporter
{
    public enum EventType
    {
        Startup,
        Upgrade,
        Runtime,
        Other,
        Unknown,
        Download,
        Upload,
        UserAction,
        Crash,
        UploadNewFile,
        LoginFlow,
        UpgradeError,
        MultipleInstallations,
        VersionMismatchRegistry,
        VersionMismatchInstallerDatabase,
        DeviceIdNew,
        DeviceIdChanged,
        DeviceIdError,
        DeviceIdNewerVersionFound,
    }
}
