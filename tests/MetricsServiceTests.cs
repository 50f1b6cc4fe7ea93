/*
 * Drives MetricsService against the BoxMetrics store file and a local endpoint, inside the Sandbox
 * registry and data folder. Records are read back from the store file, sends from the bodies the
 * endpoint received, and log lines from the console output that CaptureLog redirects. Each metric
 * name carries a new Guid because every test shares one store file. Contention is made by holding
 * the store's named mutex on another thread, and WaitFor polls for results that arrive from
 * background work.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Box.Metrics.Reporter.DeviceId;
using Box.Metrics.Reporter.Metrics;
using Box.Metrics.Stubs;
using Box.Metrics.Wrappers;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Box.Metrics.Reporter.Tests
{
    public class MetricsServiceTests
    {
        [Fact]
        public void RecordedMetricsLandInTheStoreUnderTheirNames()
        {
            var log = Sandbox.CaptureLog();
            var service = new MetricsService(new BoxMetrics(), Component.Word);
            var metric = new UserActionMetric(Component.Word, "action-" + Guid.NewGuid(), 3) { ResultDetails = "done" };

            service.RecordSingleMetric(metric);

            // Single demands exactly one store line with this name, which the Guid makes unique,
            // and that line's data must equal the metric's Data.
            var record = JObject.Parse(Sandbox.Store().Split('\n').Single(line => line.Contains(metric.Name)));
            Assert.Equal(JObject.FromObject(metric.Data), record["data"]);
            // No DeviceId value is set under Software\Box here, so the logged id is the
            // installation id that Sandbox writes to the Office key.
            Assert.Contains("InstallationId: " + Sandbox.InstallationId, log.ToString());
            Assert.True(service.Initialized);

            var fresh = new MetricsService(new BoxMetrics(), Component.Word);
            var names = Enumerable.Range(0, 20).Select(i => "async-" + i + "-" + Guid.NewGuid()).ToList();
            names.ForEach(name => fresh.RecordSingleMetricAsync(new UserActionMetric(Component.Word, name, 1)));
            Assert.True(WaitFor(() => names.All(Sandbox.Store().Contains)), "not every async record landed");

            string waiting = "waiting-" + Guid.NewGuid();
            // While another thread holds the store's mutex, an async record must stay out of the
            // store for 500 ms and then land once the mutex is freed, so it waits instead of being
            // dropped.
            WhileTheStoreMutexIsHeldElsewhere(() =>
            {
                fresh.RecordSingleMetricAsync(new UserActionMetric(Component.Word, waiting, 1));
                Thread.Sleep(500);
                Assert.DoesNotContain(waiting, Sandbox.Store());
            });
            Assert.True(WaitFor(() => Sandbox.Store().Contains(waiting)), "the record did not land once the mutex was free");
        }

        [Fact]
        public void GlobalDeviceIdIsPreferredToTheInstallationId()
        {
            var log = Sandbox.CaptureLog();
            var boxKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\Box");
            boxKey.SetValue("DeviceId", "global-device-id");
            // The finally removes the global id even if recording fails, because the registry is
            // shared with the other tests and would otherwise change the id they log.
            try
            {
                new MetricsService(new BoxMetrics(), Component.Outlook).RecordSingleMetric(new LoginFlowMetric(Component.Outlook));
            }
            finally
            {
                boxKey.DeleteValue("DeviceId");
            }

            Assert.Contains("InstallationId: global-device-id", log.ToString());
        }

        [Fact]
        public void TimerFlushesTheStoreAndStopUninitializesTheService()
        {
            var log = Sandbox.CaptureLog();
            var service = new MetricsService(new BoxMetrics(), Component.Excel);
            string first = "first-" + Guid.NewGuid(), second = "second-" + Guid.NewGuid();

            service.Start(1);
            service.RecordSingleMetric(new UserActionMetric(Component.Excel, first, 1));
            Assert.Contains(first, Sandbox.Store());

            // The first tick comes 5 seconds after Start.
            Assert.True(WaitFor(() => !Sandbox.Store().Contains(first)), "the store was not flushed");
            // The stub store logs each flushed record as JSON with name as its first property, so
            // the line starts with this metric's name.
            Assert.Contains("Flushed metric: {\"name\":\"" + first, log.ToString());

            // Another holder keeps the store's mutex past ShutdownWaitInterval.
            WhileTheStoreMutexIsHeldElsewhere(service.Stop);
            // Stop must uninitialize the service even though it cannot get the mutex within
            // ShutdownWaitInterval, which is 5 seconds.
            Assert.False(service.Initialized);
            // A record after Stop still lands in the store, and the stub store refuses records
            // once shut down, so recording must initialize the store again.
            service.RecordSingleMetric(new UserActionMetric(Component.Excel, second, 1));
            Assert.Contains(second, Sandbox.Store());

            service.Stop();
            Assert.False(service.Initialized);
            Assert.DoesNotContain("Exception", log.ToString());
        }

        [Fact]
        public void SendPostsTheMetricDataAsAOneElementArray()
        {
            var service = new MetricsService(new BoxMetrics(), Component.Excel);
            var metric = new CrashesMetric(Component.Excel) { Result = Result.Error, ResultDetails = "boom" };
            using (var endpoint = StartEndpoint())
            {
                service.SendSingleMetric(metric);
                // The body is a JSON array that holds only the metric's Data dictionary.
                Assert.Equal(JsonConvert.SerializeObject(new[] { metric.Data }), endpoint.Bodies.Single());

                var log = Sandbox.CaptureLog();
                endpoint.StatusCode = HttpStatusCode.InternalServerError;
                service.SendSingleMetric(metric);
                Assert.Contains("Metrics was not sent to the endpoint, response: InternalServerError", log.ToString());
            }
        }

        [Fact]
        public void DeviceIdCheckerEventsAreSentAsDeviceIdMetrics()
        {
            using (var endpoint = StartEndpoint())
            {
                var checker = new DeviceIdCheckerMetricsImpl(new MetricsService(new BoxMetrics(), Component.PowerPoint));
                checker.RecordDeviceIdChanged("old-id");
                checker.RecordDeviceIdGeneratorError("generator failed");
                checker.RecordNewDeviceIdCreated();
                checker.RecordCheckSkippedNewerVersionFound();

                Assert.True(WaitFor(() => endpoint.Bodies.Count == 4), "not every event was sent");
                // Each body is parsed as a one-element array and keyed by event_type; ToDictionary
                // throws if two bodies share one, so each event must arrive once.
                var sent = endpoint.Bodies.Select(body => (JObject)JArray.Parse(body).Single()).ToDictionary(data => (string)data["event_type"]);
                Assert.Equal("old-id", (string)sent["DeviceIdChanged"]["result"]);
                Assert.Equal("generator failed", (string)sent["DeviceIdError"]["result"]);
                // With no global device id set, the new-device event reports the installation id
                // from the Office key.
                Assert.Equal(Sandbox.InstallationId, (string)sent["DeviceIdNew"]["result"]);
                Assert.Equal("", (string)sent["DeviceIdNewerVersionFound"]["result"]);
                Assert.All(sent.Values, data =>
                {
                    Assert.Equal("bfo_performance", (string)data["category"]);
                    Assert.Equal("PowerPoint", (string)data["component"]);
                    // result_details is the caller's file path, which the checker calls fill in
                    // through CallerFilePath; ThisFile returns the same path because it sits in
                    // this file.
                    Assert.Equal(ThisFile(), (string)data["result_details"]);
                });
            }
        }

        private static Gen204Endpoint StartEndpoint()
        {
            var endpoint = new Gen204Endpoint();
            // The service reads the endpoint URL from the Gen204JsonEndpoint value of the Office
            // key, and the caller disposes the endpoint.
            Sandbox.OfficeKey().SetValue("Gen204JsonEndpoint", endpoint.Url);
            return endpoint;
        }

        private static void WhileTheStoreMutexIsHeldElsewhere(Action action)
        {
            using (var held = new ManualResetEventSlim())
            using (var done = new ManualResetEventSlim())
            {
                // A Mutex must be released by the thread that acquired it, so a dedicated thread
                // holds it until done is set.
                var holder = new Thread(() =>
                {
                    using (var mutex = new Mutex(false, "Global\\{69F121A3-A6A5-4FBA-868E-A9C354687FFD}"))
                    {
                        mutex.WaitOne();
                        held.Set();
                        done.Wait();
                        mutex.ReleaseMutex();
                    }
                });
                holder.IsBackground = true;
                holder.Start();
                // If the mutex cannot be taken within 10 seconds, something else still holds it,
                // and the test fails here instead of hanging.
                Assert.True(held.Wait(10000), "the store's mutex was not released");
                try
                {
                    action();
                }
                finally
                {
                    // Releases the mutex even when the action's assertions fail, so later tests
                    // can take it.
                    done.Set();
                    holder.Join();
                }
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 100 rounds, about 10 seconds, then checks once more so
            // the result reflects the final state.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        private static string ThisFile([CallerFilePath] string filePath = null)
        {
            return filePath;
        }
    }
}
