/*
 * Checks the Name and the Data dictionary of each metric type against a dictionary built by
 * Expected. Expected starts with the common category, component and event_type entries and adds
 * the type's own entries from name-value pairs. Every case feeds the same details text, which
 * holds quotes and a newline, and expects it back escaped.
 */
using System;
using System.Collections.Generic;
using Box.Metrics.Reporter.Metrics;
using Xunit;

namespace Box.Metrics.Reporter.Tests
{
    public class MetricPayloadTests
    {
        /// <summary>
        /// Expected form of Details: each quote gets a backslash, and the newline becomes a
        /// backslash followed by n.
        /// </summary>
        private const string Details = "said \"no\"\n";
        private const string EncodedDetails = "said \\\"no\\\"\\n";

        [Fact]
        public void PerformanceMetricsEncodeDetailsAndKeepWholeMilliseconds()
        {
            // TotalTime keeps its fraction, and the expected text is built with 2.5.ToString(), so
            // it uses the current culture's number format.
            var asset = new AssetPerformanceMetric(Component.Word, EventType.Download) { TotalTime = 2.5, Result = Result.Error, ResultDetails = Details };
            Assert.Equal("DownloadPerformanceMetric", asset.Name);
            Assert.Equal(Expected("bfo_performance", "Word", "Download", "result", "Error", "result_details", EncodedDetails, "total_time", 2.5.ToString()), asset.Data);

            // 19000 ticks are 1.9 ms, expected as total_time 1, so the fraction is dropped rather
            // than rounded up.
            var crash = new CrashesMetric(Component.Excel) { ElapsedTime = TimeSpan.FromTicks(19000), ResultDetails = Details };
            Assert.Equal("Crashes", crash.Name);
            Assert.Equal(Expected("bfo_performance", "Excel", "Crash", "total_time", "1", "result", "Success", "result_details", EncodedDetails), crash.Data);

            // 12349000 ticks are 1234.9 ms and give 1234, while the time_2 to time_5 slots stay 0
            // when only ElapsedTime is set.
            var startup = new StartupTimeMetric(Component.Outlook) { ElapsedTime = TimeSpan.FromTicks(12349000), ResultDetails = Details };
            Assert.Equal("StartupTime", startup.Name);
            Assert.Equal(Expected("bfo_performance", "Outlook", "Startup", "total_time", "1234", "time_1", "1234", "time_2", "0", "time_3", "0", "time_4", "0", "time_5", "0", "result", "Success", "result_details", EncodedDetails), startup.Data);

            var login = new LoginFlowMetric(Component.PowerPoint) { LoginFlow = LoginFlow.IE11, Details = Details };
            Assert.Equal("LoginFlow", login.Name);
            Assert.Equal(Expected("bfo_performance", "PowerPoint", "LoginFlow", "result", "IE11", "result_details", EncodedDetails), login.Data);
        }

        [Fact]
        public void UserActionIsTheNameAndTheEventType()
        {
            // The action string becomes both the Name and the event_type entry, while the number
            // feeds total_time and time_1.
            var action = new UserActionMetric(Component.Word, "OpenFile", 7.5) { ResultDetails = Details };

            Assert.Equal("OpenFile", action.Name);
            Assert.Equal(EventType.UserAction, action.EventType);
            Assert.Equal(Expected("bfo_performance", "Word", "OpenFile", "result", "Success", "result_details", EncodedDetails, "total_time", 7.5.ToString(), "time_1", 7.5.ToString()), action.Data);
        }

        [Fact]
        public void UpgradeMetricsBelongToAutoUpgradeWithTheirEventTime()
        {
            // No component is passed, yet the expected component is AutoUpgrade; event_time is
            // read from the same object's Created, so the test does not depend on the clock.
            var error = new AutoUpgradeErrorMetric { Details = Details };
            Assert.Equal("AutoUpgradeError", error.Name);
            Assert.Equal(Expected("bfo_metrics_autoupgrade", "AutoUpgrade", "UpgradeError", "event_time", error.Created.ToString(), "detail", EncodedDetails), error.Data);

            var info = new InstallationInfoMetric(EventType.MultipleInstallations) { Details = Details };
            Assert.Equal("InstallationInfo", info.Name);
            Assert.Equal(Expected("bfo_metrics_autoupgrade", "AutoUpgrade", "MultipleInstallations", "event_time", info.Created.ToString(), "detail", EncodedDetails), info.Data);
        }

        private static Dictionary<string, string> Expected(string category, string component, string eventType, params string[] custom)
        {
            var data = new Dictionary<string, string> { { "category", category }, { "component", component }, { "event_type", eventType } };
            // Reads custom as name-value pairs. An odd count throws IndexOutOfRangeException on
            // the last custom[i + 1], and a repeated name keeps its later value because the
            // indexer overwrites it.
            for (int i = 0; i < custom.Length; i += 2)
            {
                data[custom[i]] = custom[i + 1];
            }
            return data;
        }
    }
}
