/*
 * Reads installation settings from HKLM\Software\Box\Box for Office in the 32-bit registry view,
 * falling back to a default when a value is missing. It also reads the .NET Framework release
 * number from the standard NDP key. The device id is preferred for identifying a machine, and when
 * it is absent the installation id is used instead. The installation id can itself fall back to a
 * random GUID.
 */
using System;
using Box.GlobalLibrary;
using Box.Desktop.DeviceId;
using Microsoft.Win32;

namespace Box.Metrics.Reporter
{
    internal class MetricsHelper
    {
        internal static string GetInstallationId()
        {
            string installationId;
            // Registry32 means that on 64-bit Windows the value is read from the 32-bit
            // (WOW6432Node) view of the key.
            if (new RegistryUtilities().GetValue(new Tuple<RegistryHive, RegistryView, string, string>(RegistryHive.LocalMachine, RegistryView.Registry32, System.IO.Path.Combine("Software", System.IO.Path.Combine("Box", "Box for Office")), "InstallationId"), out installationId))
            {
                return installationId;
            }

            Logging.Log("Could not get InstallationId", Logging.LogLevel.Error);
            // A new GUID is produced on every failed call, so two calls may return different ids.
            return Guid.NewGuid().ToString();
        }

        public static string GetDeviceId()
        {
            // A null from the device-id checker is the only case that falls through to the
            // installation id.
            string globalDeviceId = DeviceIdChecker.GetGlobalDeviceId();

            if (globalDeviceId != null)
            {
                return globalDeviceId;
            }

            Logging.Log("Could not get DeviceId, using InstallationId instead", Logging.LogLevel.Error);
            // Falls back through GetInstallationId, so the result may ultimately be a random GUID.
            return GetInstallationId();
        }

        internal static string GetEnvironment()
        {
            string environment;
            // Uses the same key and 32-bit view as the installation id.
            if (new RegistryUtilities().GetValue(new Tuple<RegistryHive, RegistryView, string, string>(RegistryHive.LocalMachine, RegistryView.Registry32, System.IO.Path.Combine("Software", System.IO.Path.Combine("Box", "Box for Office")), "Environment"), out environment))
            {
                Logging.LogInfo("There was an Environment set up: " + environment);
                return environment;
            }

            // Without a registry override the environment is "Prod".
            return "Prod";
        }

        /// <summary>
        /// Reads a Gen204JsonEndpoint override from the same registry key. Without one the given
        /// endpoint is kept.
        /// </summary>
        internal static string GetGen204JsonEndpoint(string endpoint)
        {
            string overrideEndpoint;
            if (new RegistryUtilities().GetValue(new Tuple<RegistryHive, RegistryView, string, string>(RegistryHive.LocalMachine, RegistryView.Registry32, System.IO.Path.Combine("Software", System.IO.Path.Combine("Box", "Box for Office")), "Gen204JsonEndpoint"), out overrideEndpoint))
            {
                Logging.LogInfo("There was a Gen204JsonEndpoint set up: " + overrideEndpoint);
                return overrideEndpoint;
            }

            return endpoint;
        }

        internal static string GetDotNetFwkVersion()
        {
            // Produces SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full, which holds the Release
            // value of an installed .NET Framework 4.x.
            var ndpKey = System.IO.Path.Combine("SOFTWARE",
                                                 System.IO.Path.Combine("Microsoft",
                                                 System.IO.Path.Combine("NET Framework Setup",
                                                 System.IO.Path.Combine("NDP", "v4\\Full"))));
            // The value is "Unsupported" when GetValue fails or throws.
            string fwkVersion = "Unsupported";
            var regUtils = new RegistryUtilities();

            try
            {
                // Unlike the Box settings, this key is read with RegistryView.Default, which is
                // the view matching the current process.
                if (regUtils.GetValue(new Tuple<RegistryHive, RegistryView, string, string>(RegistryHive.LocalMachine,RegistryView.Default, ndpKey, "Release"), out fwkVersion))
                {
                    Logging.LogDebug(".Net Fwk version: " + fwkVersion);
                }
                else 
                {
                    Logging.LogDebug("Can't get .Net Fwk version: " + fwkVersion);
                    // The out argument was overwritten by the failed read, so it is reset to keep
                    // the "Unsupported" result.
                    fwkVersion = "Unsupported";
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Can't get .Net Fwk version");
            }

            return fwkVersion;
        }
    }
}
