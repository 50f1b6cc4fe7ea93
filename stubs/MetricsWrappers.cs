// Stand-in for the maker's Box.Metrics.Wrappers: the local metrics store. Each record is one JSON
// line in the file at MetricDataPath; a flush hands the records on by logging them, then empties
// the file.
using System;
using System.Collections.Generic;
using System.IO;
using Box.GlobalLibrary;
using Newtonsoft.Json;

namespace Box.Metrics.Wrappers
{
    public class MetricsConfiguration
    {
        public string ApplicationID { get; set; }
        public string ApplicationName { get; set; }
        public string DeviceID { get; set; }
        public string ApplicationVersion { get; set; }
        public int DisableSender { get; set; }
        public int InitialPostDelaySeconds { get; set; }
        public string MetricDataPath { get; set; }
        public int PostIntervalInSeconds { get; set; }
    }

    public class BoxMetrics : Interfaces.IBoxMetrics
    {
        private readonly object storeLock = new object();
        private string path;

        public bool Initialized { get; private set; }

        /// <summary>
        /// Creates the store file when it is missing, or opens the one that is there.
        /// </summary>
        public void Init(MetricsConfiguration configuration)
        {
            lock (this.storeLock)
            {
                this.path = configuration.MetricDataPath;
                File.AppendAllText(this.path, "");
                this.Initialized = true;
            }
        }

        /// <summary>
        /// Appends one record. A store that is shut down takes none.
        /// </summary>
        public void Record(string name, Dictionary<string, string> data)
        {
            lock (this.storeLock)
            {
                if (!this.Initialized)
                {
                    throw new InvalidOperationException("The metrics store is shut down.");
                }
                File.AppendAllText(this.path, JsonConvert.SerializeObject(new { name, data }) + "\n");
            }
        }

        public void Flush()
        {
            lock (this.storeLock)
            {
                foreach (var record in File.ReadAllLines(this.path))
                {
                    Logging.LogInfo("Flushed metric: " + record);
                }
                File.WriteAllText(this.path, "");
            }
        }

        public void Shutdown()
        {
            lock (this.storeLock)
            {
                this.Initialized = false;
            }
        }
    }
}

namespace Box.Metrics.Wrappers.Interfaces
{
    public interface IBoxMetrics
    {
        bool Initialized { get; }
        void Init(MetricsConfiguration configuration);
        void Record(string name, Dictionary<string, string> data);
        void Flush();
        void Shutdown();
    }
}
