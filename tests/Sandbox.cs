using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Box.Metrics.Reporter.Tests
{
    /// <summary>
    /// Keeps the registry and the per-user data folder of the tests in a temporary folder, set
    /// before their first use.
    /// </summary>
    internal static class Sandbox
    {
        internal const string InstallationId = "test-installation-id";

        internal static readonly string StorePath;

        static Sandbox()
        {
            string root = Path.Combine(Path.GetTempPath(), "metrics-tests-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            StorePath = Path.Combine(root, "data", "Box", "Box for Office", "Metrics", "BoxForOffice_Metrics.db");
            OfficeKey().SetValue("InstallationId", InstallationId);
        }

        internal static RegistryKey OfficeKey()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\Box\Box for Office");
        }

        internal static StringWriter CaptureLog()
        {
            var log = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(log));
            return log;
        }

        /// <summary>
        /// Reads the store without the service's mutex, so it shares the file with a write.
        /// </summary>
        internal static string Store()
        {
            if (!File.Exists(StorePath))
            {
                return "";
            }
            using (var reader = new StreamReader(new FileStream(StorePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
