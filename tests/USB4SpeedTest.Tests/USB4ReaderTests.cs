/*
 * Checks USB4Reader against the USB4 class from USB4Wrapper, whose device count comes from the
 * USB4_DEVICES environment variable (1 when unset or empty). One case sets that variable and
 * clears it afterwards; the other cases use the default, run Go, and check the Status text, the
 * speeds and the IsTestRunning changes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace USB4SpeedTest.Tests
{
    /// <summary>
    /// Every case that sets USB4_DEVICES stays in this class, so none of them run side by side.
    /// </summary>
    public class USB4ReaderTests
    {
        [Fact]
        public void Initialize_ReportsDevicesFoundOrNone()
        {
            var reader = new USB4Reader();
            try
            {
                // USB4.DeviceCount parses this value, so "2" yields two devices; "0" below makes
                // USB4.Initialize return false.
                Environment.SetEnvironmentVariable("USB4_DEVICES", "2");
                Assert.Equal(2, reader.Initialize());
                Assert.Equal(2, reader.DeviceCount);
                Assert.Equal("USB4 devices found: 2", reader.Status);

                Environment.SetEnvironmentVariable("USB4_DEVICES", "0");
                Assert.Equal(0, reader.Initialize());
                Assert.Equal("No USB4 device found.", reader.Status);
            }
            finally
            {
                // Clearing the variable restores the default of one device for the other cases.
                Environment.SetEnvironmentVariable("USB4_DEVICES", null);
            }
        }

        [Fact]
        public void Go_FillsAndReadsTheFIFOAndReportsTheSpeed()
        {
            var reader = new USB4Reader();
            reader.Initialize();
            var running = new List<bool>();
            reader.PropertyChanged += (sender, e) =>
            {
                // Records each IsTestRunning value in order, so the run is expected to raise it
                // true and then false.
                if (e.PropertyName == nameof(USB4Reader.IsTestRunning)) running.Add(reader.IsTestRunning);
            };

            reader.Go();

            // The speed group takes any non-space text, so the next line's parse is what checks it
            // is a positive number.
            Match match = Regex.Match(reader.Status, @"^USB4 FIFO read speed: (\S+) Megabytes/sec\. Elapsed Time: \d+ milliseconds$");
            Assert.True(match.Success, reader.Status);
            Assert.True(double.Parse(match.Groups[1].Value) > 0);
            Assert.True(reader.Speed > 0);
            Assert.True(reader.AverageSpeed > 0);
            Assert.Equal(new[] { true, false }, running);
        }

        [Fact]
        public void Go_BeforeInitialize_ReportsTheConfigurationFailureAndEndsTheRun()
        {
            var reader = new USB4Reader();

            reader.Go();

            Assert.StartsWith("Failed to configure USB4:", reader.Status);
            Assert.False(reader.IsTestRunning);
        }
    }
}
