// Stand-in for the maker's Box.Desktop.DeviceId: the callbacks that the device-id checker makes,
// and the global device id, read from the registry where the checker stores it.
using System;
using System.Runtime.CompilerServices;
using Box.GlobalLibrary;
using Microsoft.Win32;

namespace Box.Desktop.DeviceId
{
    /// <summary>
    /// Handed to the device-id checker, which calls it on each of its events.
    /// </summary>
    public abstract class DeviceIdCheckerMetrics
    {
        public abstract void RecordDeviceIdChanged(string oldDeviceId, [CallerFilePath] string filePath = null);

        public abstract void RecordDeviceIdGeneratorError(string errorInfo, [CallerFilePath] string filePath = null);

        public abstract void RecordNewDeviceIdCreated([CallerFilePath] string filePath = null);

        public abstract void RecordCheckSkippedNewerVersionFound([CallerFilePath] string filePath = null);
    }

    public static class DeviceIdChecker
    {
        /// <summary>
        /// The stored global device id, or null when there is none.
        /// </summary>
        public static string GetGlobalDeviceId()
        {
            string deviceId;
            return new RegistryUtilities().GetValue(new Tuple<RegistryHive, RegistryView, string, string>(RegistryHive.LocalMachine, RegistryView.Registry32, @"Software\Box", "DeviceId"), out deviceId) ? deviceId : null;
        }
    }
}
