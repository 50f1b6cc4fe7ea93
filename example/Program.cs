/*
 * Runs the metrics service once for Word against a local HTTP endpoint, with the Mono registry and
 * the per-user data folder moved into a fresh temporary folder. Metrics given to
 * RecordSingleMetric and RecordSingleMetricAsync go into the local store and leave it on the timed
 * flush. SendSingleMetric and the device-id checker's events are posted to the endpoint whose URL
 * the Office registry key holds. The run then stops the service, prints how many bodies arrived
 * and deletes the temporary folder.
 */
using System;
using System.IO;
using System.Threading;
using Box.Metrics.Reporter;
using Box.Metrics.Reporter.DeviceId;
using Box.Metrics.Reporter.Metrics;
using Box.Metrics.Stubs;
using Box.Metrics.Wrappers;
using Microsoft.Win32;

namespace Box.Metrics.Reporter.Example
{
    /// <summary>
    /// Reports metrics as an Office add-in does, against the stand-in endpoint, with the registry
    /// and the per-user data folder in a temporary folder.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            string root = Path.Combine(Path.GetTempPath(), "metrics-example-" + Guid.NewGuid());
            // Both variables must be set before the first registry or data-folder access below, or
            // the key and the store would land outside root and survive its deletion.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));

            using (var endpoint = new Gen204Endpoint())
            {
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\Box\Box for Office").SetValue("Gen204JsonEndpoint", endpoint.Url);

                var service = new MetricsService(new BoxMetrics(), Component.Word);
                service.Start(1);
                service.RecordSingleMetric(new StartupTimeMetric(Component.Word) { ElapsedTime = TimeSpan.FromMilliseconds(1250), ResultDetails = "" });
                service.RecordSingleMetricAsync(new UserActionMetric(Component.Word, "OpenFile", 42) { ResultDetails = "report.docx" });
                service.RecordSingleMetric(new LoginFlowMetric(Component.Word) { LoginFlow = LoginFlow.WebView2, Details = "signed in" });

                // The first flush comes 5 seconds after Start.
                Thread.Sleep(TimeSpan.FromSeconds(7));

                service.SendSingleMetric(new CrashesMetric(Component.Word) { Result = Result.Error, ResultDetails = "add-in crashed" });
                var checker = new DeviceIdCheckerMetricsImpl(service);
                // Each checker method takes its caller's file path, and the sent event carries it
                // as its result details.
                checker.RecordDeviceIdChanged("old-device-id");
                checker.RecordDeviceIdGeneratorError("generator failed");
                checker.RecordNewDeviceIdCreated();
                checker.RecordCheckSkippedNewerVersionFound();
                // Polls 100 times at 100 ms, about 10 seconds, until five bodies arrive: the crash
                // metric plus the four device-id events, since the recorded metrics go to the
                // store instead.
                for (int i = 0; i < 100 && endpoint.Bodies.Count < 5; i++)
                {
                    Thread.Sleep(100);
                }

                service.Stop();
                Console.WriteLine($"The endpoint received {endpoint.Bodies.Count} metrics.");
            }

            Directory.Delete(root, true);
        }
    }
}
