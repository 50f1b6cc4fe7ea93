/*
 * Buffers metrics in a local store reached through IBoxMetrics and flushes that store on a timer.
 * It can also post a single metric straight to an HTTP endpoint as JSON. Every use of the store
 * takes the same machine-wide named mutex, opens the store, does its work and shuts it down before
 * releasing, so no two holders of that mutex, in this or another process, have the store open at
 * once. The configuration is built lazily by the first recorded metric, and until then timer ticks
 * do nothing. The first tick comes five seconds after Start, and the timer then switches to the
 * longer send interval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Box.GlobalLibrary;
using Box.Metrics.Wrappers;
using Box.Metrics.Wrappers.Interfaces;
using Newtonsoft.Json;
using Box.Metrics.Reporter.Metrics;

namespace Box.Metrics.Reporter
{
    public class MetricsService : IMetricsService
    {
        /// <summary>
        /// Opened and shut down around each use while the named mutex is held, rather than kept
        /// open.
        /// </summary>
        private readonly IBoxMetrics boxMetrics;
        /// <summary>
        /// Null until Init runs on the first recorded metric. ReportMetrics relies on the
        /// initialized flag to avoid using it earlier.
        /// </summary>
        private MetricsConfiguration configuration;
        private System.Timers.Timer metricsSendTimer;
        /// <summary>
        /// The flush period in milliseconds. It is set by Start and applied after the first tick.
        /// </summary>
        private int sendMetricsInterval;
        /// <summary>
        /// Also acts as a marker: while the timer interval still equals this value, no tick has
        /// switched it yet.
        /// </summary>
        private readonly int sendMetricsDueTime;
        private WellKnownSidType permissionsScope;
        /// <summary>
        /// Volatile because it is written under the mutex on pool threads and read from timer
        /// threads without locking.
        /// </summary>
        private volatile bool initialized;
        /// <summary>
        /// The default target for direct sends. A registry value can override it on every send.
        /// </summary>
        private const string gen204_json_endpoint = "https://client-log.example/index.php?rm=gen204_json_record";

        public bool Initialized { get { return initialized; } }

        public Component Component { get; }

        public MetricsService(IBoxMetrics boxMetrics, Component component)
        {
            this.boxMetrics = boxMetrics;
            this.Component = component;
            this.sendMetricsDueTime = (int)TimeSpan.FromSeconds(5).TotalMilliseconds;
        }

        public void Start(int sendMetricsIntervalMinutes)
        {
            try
            {
                // Converts minutes to milliseconds, so 2 becomes 120000.
                var requestedInterval = sendMetricsIntervalMinutes * 60000;
                sendMetricsInterval = (int)MetricsConfig.SendMetricIntervalMinutes.TotalMilliseconds;
                // A requested interval is used only if it is positive and shorter than the
                // configured maximum. With a 60-minute configuration, a 2-minute request gives
                // 120000 ms, while a request of 0 or 90 minutes keeps 3600000 ms.
                if (requestedInterval > 0 && requestedInterval < sendMetricsInterval)
                {
                    sendMetricsInterval = requestedInterval;
                }
                // The timer is first created with the 5-second due time as its interval, and
                // ReportMetrics replaces it after the first tick.
                metricsSendTimer = new System.Timers.Timer(this.sendMetricsDueTime);
                // The async handler runs on a thread-pool thread for every tick. Errors inside the
                // reporting task are caught and logged there.
                metricsSendTimer.Elapsed += async (s, e) => await ReportMetrics();
                metricsSendTimer.Start();
            }
            catch (Exception unexpectedException)
            {
                Logging.LogException(unexpectedException, Logging.GetModuleAndMethodName(1));
            }
        }

        public void Stop()
        {
            try
            {
                // Stops new ticks before shutting the store down, but a tick already in progress
                // may still be running. If Start was never called the timer is null, so the
                // exception is logged below and initialized is left unchanged.
                this.metricsSendTimer.Stop();
                using (Mutex boxMetricsMutex = new Mutex(false, "Global\\{69F121A3-A6A5-4FBA-868E-A9C354687FFD}"))
                {
                    bool acquired = false;
                    try
                    {
                        // Waits only up to the shutdown interval. If the mutex is not obtained,
                        // the store is not shut down by this call.
                        acquired = boxMetricsMutex.WaitOne(MetricsConfig.ShutdownWaitInterval);
                        if (acquired)
                        {
                            this.boxMetrics.Shutdown();
                        }
                    }
                    finally
                    {
                        if (acquired)
                        {
                            boxMetricsMutex.ReleaseMutex();
                        }
                        // Cleared whether or not the mutex was obtained, so the next record runs
                        // Init again.
                        this.initialized = false;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Error stopping metrics service");
                Logging.LogException(e, Logging.GetModuleAndMethodName(1));
            }
        }

        public void RecordSingleMetricAsync(Metric metricData)
        {
            // Fire and forget: Name and Data are read on the pool thread when the task runs, and
            // the caller never sees errors.
            Task.Run(() => { this.RecordSingleMetricLogic(metricData.Name, metricData.Data); });
        }

        /// <summary>
        /// Runs on the caller's thread and may block for as long as another holder keeps the mutex.
        /// </summary>
        public void RecordSingleMetric(Metric metricData)
        {
            this.RecordSingleMetricLogic(metricData.Name, metricData.Data);
        }

        public void SendSingleMetricAsync(Metric metricData, HttpClient httpClient = null)
        {
            //fire and forget
            Task.Run(() => { SendSingleMetric(metricData, httpClient); });
        }

        public void SendSingleMetric(Metric metricData, HttpClient httpClient = null)
        {
            try
            {
                if (httpClient == null)
                {
                    // With no client given, a new one is created for this single request.
                    httpClient = new HttpClient();
                }

                Logging.LogInfo("Sending metric " + metricData.Name + " to Gen204 json endpoint.");
                // A caller-supplied HttpClient is disposed here as well, so it cannot be used
                // again after this call.
                using (httpClient)
                using (HttpRequestMessage request = new HttpRequestMessage())
                {
                    // The registry override is read again on every send, so a change takes effect
                    // without a restart.
                    request.RequestUri = new Uri(MetricsHelper.GetGen204JsonEndpoint(gen204_json_endpoint));
                    request.Method = HttpMethod.Post;
                    // The body is always a JSON array holding one object, for example
                    // [{"result":"Success",...}].
                    var json = JsonConvert.SerializeObject(new[] { metricData.Data });
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

                    request.Content = content;
                    // Blocks until the response arrives. Network failures surface as an exception
                    // that the catch below logs.
                    HttpResponseMessage result = httpClient.SendAsync(request).Result;
                    // Only 200, 201 and 202 count as delivered. Any other status is logged and the
                    // metric is not retried.
                    if (result.StatusCode == HttpStatusCode.OK
                        || result.StatusCode == HttpStatusCode.Created
                        || result.StatusCode == HttpStatusCode.Accepted)
                    {
                        Logging.LogInfo("Metrics sent to the endpoint");
                    }
                    else
                    {
                        Logging.LogInfo($"Metrics was not sent to the endpoint, response: {result.StatusCode}");
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName(1));
            }
        }

        private void Init()
        {
            // The store lives under %LocalAppData%\Box\Box for Office\Metrics for the current
            // user.
            string localAppData = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string metricsDbFolder = System.IO.Path.Combine(localAppData, System.IO.Path.Combine("Box", System.IO.Path.Combine("Box for Office", "Metrics")));

            this.configuration = new MetricsConfiguration
            {
                ApplicationID = $"Box For Office {this.Component}",
                ApplicationName = "BoxForOffice",
                DeviceID = MetricsHelper.GetDeviceId(),
                ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                DisableSender = 1,
                InitialPostDelaySeconds = 0,
                MetricDataPath = System.IO.Path.Combine(metricsDbFolder, "BoxForOffice_Metrics.db"),
                PostIntervalInSeconds = 0
            };

            // Authenticated users get Modify on the folder and FullControl on the database file,
            // so other accounts on the machine can open the same store.
            this.permissionsScope = WellKnownSidType.AuthenticatedUserSid;
            // GetEnvironment is read here only for this log line.
            Logging.LogDebug($"MetricsSender initialized with:\r\nApplicationId: {configuration.ApplicationID}\r\nInstallationId: {configuration.DeviceID}\r\nMetricDataPath: {metricsDbFolder}\r\nApplicationVersion: {configuration.ApplicationVersion}\r\nEnvironment: {MetricsHelper.GetEnvironment()}\r\nPermissions scope: {this.permissionsScope}");

            //create metrics folder with inherit permissions
            FileSystemUtils.CreateFolderWithInheritPermissions(metricsDbFolder, this.permissionsScope, FileSystemRights.Modify);
            // Init runs while RecordSingleMetricLogic already holds the named mutex on this
            // thread, and this method takes that same mutex again.
            this.InitializeMetricsDatabaseWithPermissions();

            // Set even if database preparation logged an error, because that method handles its
            // own exceptions.
            this.initialized = true;
        }

        private void InitializeMetricsDatabaseWithPermissions()
        {
            try
            {
                //create db file with inherit permissions
                using (Mutex boxMetricsMutex = new Mutex(false, "Global\\{69F121A3-A6A5-4FBA-868E-A9C354687FFD}"))
                {
                    // A Windows mutex lets its owning thread acquire it again, so when called from
                    // Init this wait returns at once, and the ReleaseMutex below keeps the count
                    // balanced. If the wait times out, nothing is done and nothing is logged.
                    if (boxMetricsMutex.WaitOne(MetricsConfig.WaitIntervalMinutes))
                    {
                        try
                        {
                            if (!boxMetrics.Initialized)
                            {
                                // boxMetrics.Init is called here only when no database file exists
                                // yet at MetricDataPath.
                                if (!File.Exists(configuration.MetricDataPath))
                                {
                                    this.boxMetrics.Init(this.configuration);
                                }

                                // Runs whenever the store was not already open, including when the
                                // file existed before.
                                FileSystemUtils.AddPermissionsToFile(configuration.MetricDataPath, this.permissionsScope, FileSystemRights.FullControl);
                            }
                        }
                        finally
                        {
                            // The store is closed before the mutex is released, so the next holder
                            // finds it closed.
                            if (boxMetrics.Initialized)
                            {
                                this.boxMetrics.Shutdown();
                            }
                            boxMetricsMutex.ReleaseMutex();
                        }
                    }
                }
            }
            catch (Exception unexpectedException)
            {
                Logging.LogException(unexpectedException, Logging.GetModuleAndMethodName(1));
            }
        }

        private Task ReportMetrics()
        {
            // On the first tick the interval still equals the due time, so it switches, for
            // example from 5000 ms to 3600000 ms, and later ticks leave it alone.
            if (metricsSendTimer.Interval == sendMetricsDueTime)
            {
                metricsSendTimer.Interval = sendMetricsInterval;
            }

            return Task.Factory.StartNew(() =>
            {
                // No configuration exists until a metric has been recorded, so ticks before that
                // are skipped.
                if (!Initialized)
                {
                    Logging.Log("Metrics Service has not been initialized, aborting report metrics task.", Logging.LogLevel.Error);
                    return;
                }

                try
                {
                    Logging.LogDebug("ReportMetrics called");
                    using (Mutex boxMetricsMutex = new Mutex(false, "Global\\{69F121A3-A6A5-4FBA-868E-A9C354687FFD}"))
                    {
                        // If the mutex is not obtained within the wait interval, this cycle is
                        // skipped silently and the next tick tries again.
                        if (boxMetricsMutex.WaitOne(MetricsConfig.WaitIntervalMinutes))
                        {
                            Logging.LogDebug("Initializing metrics with configuration");
                            // The store is opened with the configuration that Init built.
                            this.boxMetrics.Init(this.configuration);
                            try
                            {
                                Logging.LogDebug("Flushing metrics");
                                // A flush error is logged, and the store is still shut down and
                                // the mutex released in finally.
                                this.boxMetrics.Flush();
                            }
                            catch (Exception e)
                            {
                                Logging.LogException(e, Logging.GetModuleAndMethodName(1));
                            }
                            finally
                            {
                                if (boxMetrics.Initialized)
                                {
                                    boxMetrics.Shutdown();
                                }
                                boxMetricsMutex.ReleaseMutex();
                            }
                        }
                    }
                }
                catch (Exception unexpectedException)
                {
                    Logging.LogException(unexpectedException, Logging.GetModuleAndMethodName(1));
                }
            });
        }

        /// <summary>
        /// Initializes the service at most once under the mutex. The record is written and the store
        /// shut down before the mutex is released.
        /// </summary>
        private void RecordSingleMetricLogic(string metricName, Dictionary<string, string> metricData)
        {
            try
            {
                using (Mutex boxMetricsMutex = new Mutex(false, "Global\\{69F121A3-A6A5-4FBA-868E-A9C354687FFD}"))
                {
                    // Waits without a timeout, so recording blocks until every other holder
                    // releases the mutex.
                    boxMetricsMutex.WaitOne();
                    try
                    {
                        // Only the first record, or the first after Stop, builds the configuration
                        // and prepares the database.
                        if (!this.initialized)
                        {
                            this.Init();
                        }

                        // InitializeMetricsDatabaseWithPermissions shuts the store again, so it is
                        // normally closed here and is reopened for this write.
                        if (!boxMetrics.Initialized)
                        {
                            boxMetrics.Init(this.configuration);
                        }

                        this.boxMetrics.Record(metricName, metricData);
                    }
                    finally
                    {
                        if (boxMetrics.Initialized)
                        {
                            boxMetrics.Shutdown();
                        }
                        boxMetricsMutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception unexpectedException)
            {
                Logging.LogException(unexpectedException, Logging.GetModuleAndMethodName(1));
            }
        }
    }
}
