using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace linkbox_tool.Tests
{
    /// <summary>
    /// Runs the built linkbox-tool as a process against the stand-in unit, each test on a loopback
    /// address of its own, as a user runs them.
    /// </summary>
    public class LinkBoxToolTests
    {
        private static readonly string[] BenchValues = new string[]
        {
            "LinkBoxName=Bänk 1", "BUSerial=1234", "BUFlightMode=False", "BUFlightModeStatus=1", "BUWiFiSsid=Lab",
            "BUWiFiState=2", "BUWiFiStatus=100", "BUWiFiSignalStrength=-61,5"
        };

        /// <summary>
        /// Compared element by element, so the order the tool prints and the repeated
        /// wifi-flightmode, wifi-connected and wifi-connecting keys all matter.
        /// </summary>
        private static readonly string[] BenchResult = new string[]
        {
            "name=Bänk 1", "serial=1234", "wifi-flightmode=False", "wifi-flightmode=False", "wifi-ssid=Lab",
            "wifi-connected=False", "wifi-connecting=True", "wifi-connected=True", "wifi-connecting=False",
            "wifi-signal=-61.5"
        };

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own log folder.
        /// </summary>
        private readonly string logHome = Path.Combine(Path.GetTempPath(), "linkbox-tool-tests-" + Guid.NewGuid());

        [Fact]
        public void UsageWithOnlyTheIp()
        {
            string output;
            // With only the IP the tool prints its usage and still exits with 0.
            Assert.Equal(0, this.Run(out output, "127.0.0.1"));
            Assert.Contains("linkbox-tool <IP> (/xml) (/kill) <CMD_1>", output);
        }

        [Fact]
        public void GetWifiPrintsTheUnitsValuesAsJsonAndLogsTheSteps()
        {
            using (new Unit(this, "127.0.0.21", BenchValues))
            {
                string output;
                Assert.Equal(0, this.Run(out output, "127.0.0.21", "get-wifi"));
                var json = JObject.Parse(output);
                Assert.Equal("127.0.0.21", (string)json["ip"]);
                Assert.Equal(BenchResult, json["values"].Select(v => v["Key"] + "=" + v["Value"]));
            }

            var log = File.ReadAllText(Path.Combine(this.logHome, "Logs", "linkbox-tool.log"));
            Assert.Contains("VSCom.StartConnect(127.0.0.21)", log);
            Assert.Contains("VSCom.StartConnect() Success", log);
            Assert.Contains("VSCom.Disconnect()", log);
        }

        [Fact]
        public void XmlPrintsTheSameResult()
        {
            using (new Unit(this, "127.0.0.22", BenchValues))
            {
                string output;
                // The switch is given as "/XML" while the usage shows "/xml", so the tool must
                // match it regardless of case.
                Assert.Equal(0, this.Run(out output, "127.0.0.22", "/XML", "get-wifi"));
                var xml = XDocument.Parse(output).Root;
                Assert.Equal("127.0.0.22", (string)xml.Element("ip"));
                Assert.Equal(BenchResult, xml.Element("values").Elements("Data").Select(d => d.Element("Key").Value + "=" + d.Element("Value").Value));
            }
        }

        [Fact]
        public void NoUnitIsAConnectionTimeout()
        {
            string output;
            Assert.Equal(1, this.Run(out output, "127.0.0.23", "get-wifi"));
            Assert.Contains("System.TimeoutException: Connection timeout", output);
        }

        [Fact]
        public void AMissingParameterIsATimeout()
        {
            using (new Unit(this, "127.0.0.24", BenchValues.Where(v => !v.StartsWith("BUSerial=")).ToArray()))
            {
                string output;
                Assert.Equal(1, this.Run(out output, "127.0.0.24", "get-wifi"));
                Assert.Contains("System.TimeoutException: Timeout waiting for parameters", output);
            }
        }

        [Fact]
        public void SetWifiJoinsTheNetworkAndTheUnitKeepsIt()
        {
            var values = BenchValues.Concat(new string[] { "BUWiFiSsid=Old", "BUWiFiState=4", "BUWiFiStatus=30" }).ToArray();
            using (new Unit(this, "127.0.0.25", values))
            {
                var joined = new string[] { "wifi-ssid=Lab 2", "wifi-connected=True", "wifi-connecting=False", "wifi-connected=True", "wifi-connecting=False" };
                Assert.Equal(joined, this.GetWifi("127.0.0.25", "set-wifi", "/ssid:Lab 2", "/user:me", "/pass:secret", "get-wifi"));
                Assert.Equal(joined, this.GetWifi("127.0.0.25", "get-wifi"));
                // Upper-case command name; only the SSID, the first entry, is checked.
                Assert.Equal("wifi-ssid=Other", this.GetWifi("127.0.0.25", "SET-WIFI", "/ssid:Other", "get-wifi")[0]);
            }
        }

        [Fact]
        public void KillEndsTheKeepAliveCopyForTheIpOnly()
        {
            using (new Unit(this, "127.0.0.3", BenchValues))
            using (new Unit(this, "127.0.0.31", BenchValues))
            using (var sameIp = this.Start("linkbox-tool", "127.0.0.3", "keep-alive"))
            using (var longerIp = this.Start("linkbox-tool", "127.0.0.31", "keep-alive"))
            {
                try
                {
                    // Waiting for each copy's first line makes sure both run before /kill.
                    Assert.Equal("Staying alive", sameIp.StandardOutput.ReadLine());
                    Assert.Equal("Staying alive", longerIp.StandardOutput.ReadLine());

                    string output;
                    Assert.Equal(0, this.Run(out output, "127.0.0.3", "/kill", "get-wifi"));
                    Assert.Equal("127.0.0.3", (string)JObject.Parse(output)["ip"]);
                    Assert.True(sameIp.WaitForExit(5000));
                    Assert.False(longerIp.HasExited);
                }
                finally
                {
                    // Runs even when an assertion fails, so neither keep-alive copy outlives the
                    // test.
                    sameIp.Kill();
                    longerIp.Kill();
                }
            }
        }

        /// <summary>
        /// The Wi-Fi SSID and connection values that a get-wifi run prints.
        /// </summary>
        private string[] GetWifi(params string[] args)
        {
            string output;
            Assert.Equal(0, this.Run(out output, args));
            return JObject.Parse(output)["values"].Select(v => v["Key"] + "=" + v["Value"]).Where(v => v.StartsWith("wifi-ssid") || v.StartsWith("wifi-conn")).ToArray();
        }

        private int Run(out string output, params string[] args)
        {
            using (var tool = this.Start("linkbox-tool", args))
            {
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child.
                output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                return tool.ExitCode;
            }
        }

        private Process Start(string program, params string[] args)
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            // The tool's log folder follows from this variable, which keeps runs out of the user's
            // own logs.
            info.Environment["XDG_DATA_HOME"] = this.logHome;
            return Process.Start(info);
        }

        /// <summary>
        /// The stand-in unit on an address, with values; ended on Dispose.
        /// </summary>
        private sealed class Unit : IDisposable
        {
            private Process process;

            public Unit(LinkBoxToolTests tests, string address, string[] values)
            {
                this.process = tests.Start("LinkBoxUnit", new string[] { address }.Concat(values).ToArray());
                Assert.Equal("listening on " + address + ":7558", this.process.StandardOutput.ReadLine());
            }

            public void Dispose()
            {
                this.process.Kill();
                this.process.Dispose();
            }
        }
    }
}
