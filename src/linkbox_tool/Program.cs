/*
 * Command-line tool that connects to a unit at the IP given first, reads a chosen set of remote
 * parameters and prints them with the IP as JSON, or as XML with /xml. Main runs in a fixed order:
 * optional /kill of other copies for that IP, connect and wait for the bridge, parse commands,
 * optionally push WiFi credentials, collect parameters in Execute, disconnect, then print.
 * ReturnValue holds both the queue of awaited parameters, which Execute empties as values arrive,
 * and the key-value pairs that get serialized. Any exception is printed and ends the process with
 * exit code 1.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace linkbox_tool
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;

            var vscom = new ObbeNor.VSCom();

            // Needs the IP plus at least one more argument; with fewer, usage is printed and Main
            // returns with exit code 0.
            if (args.Length < 2)
            {
                Help();
                return;
            }

            try
            {
                string ip = args[0];

                // This first pass looks only for /kill, so other copies are stopped before this
                // one connects.
                for(var i = 1; i < args.Length; i++)
                {
                    // The /kill switch stops other running copies of this tool that have the same
                    // IP as an argument of their command line, so only one tool talks to that unit.
                    if (args[i].StartsWith("/kill", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var currentPid = Process.GetCurrentProcess().Id;
                        var processes = Process.GetProcessesByName("linkbox-tool");
                        foreach(var process in processes)
                        {
                            // The /proc cmdline splits arguments on NUL characters, so an index
                            // above 0 means the IP appears after the first element. Where /proc
                            // does not exist, the read throws, and nothing is killed.
                            if (process.Id != currentPid)
                            {
                                // A process may exit or deny access between listing and reading or
                                // killing; such failures are ignored so the run continues.
                                try { if (Array.IndexOf(System.IO.File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0'), ip) > 0) process.Kill(); } catch { }
                            }
                        }
                    }
                }

                // One event serves both connection outcomes; the loop below tells them apart by
                // reading Status.
                AutoResetEvent waiter = new AutoResetEvent(false);

                // If the manager already reports Connected, Disconnect tears down and rebuilds the
                // instances before the new connect.
                if (vscom.ParameterManager.Status == ObbeNor.VSConnectionStatus.Connected)
                {
                    vscom.Disconnect();
                }

                // Handlers are attached before StartConnect so an early BridgeReady is not missed.
                vscom.ConnectionEstablished += (object s, EventArgs e) => {
                    waiter.Set();
                };
                vscom.ConnectionDisconnected += (object s, EventArgs e) =>
                {
                    waiter.Set();
                };
                
                vscom.StartConnect(ip);

                // Each wake re-checks Status, so a disconnect signal only starts another wait;
                // 7000 ms with no signal of either kind throws, and the catch below handles it.
                while (vscom.ParameterManager.Status != ObbeNor.VSConnectionStatus.Connected)
                {
                    if (!waiter.WaitOne(7000))
                        throw new TimeoutException("Connection timeout");
                }

                // Options left out keep these defaults, so set-wifi sends empty strings for a
                // missing SSID, user or password.
                bool xml = false;
                bool set_wifi = false;
                string ssid = "";
                string pass = "";
                string user = "";

                ReturnValue ret = new ReturnValue();
                ret.ip = ip;

                // Second pass, matching each argument by case-insensitive prefix: /SSID:Home gives
                // ssid "Home", keeping the text after the six-character prefix as typed. Unknown
                // arguments and /kill fall through every branch and are ignored.
                for (var i = 1; i < args.Length; i++)
                {
                    if (args[i].StartsWith("/xml", StringComparison.InvariantCultureIgnoreCase))
                    {
                        xml = true;
                    }
                    // commands
                    else if (args[i].StartsWith("get-wifi", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Only queues the eight parameters for Execute; giving get-wifi twice
                        // queues each twice, and each copy then needs its own change event before
                        // it is removed.
                        ret.AddToExpected(ObbeNor.VSParameterEnum.LinkBoxName);
                        ret.AddToExpected(ObbeNor.VSParameterEnum.BUSerial);
                        ret.AddToExpected(ObbeNor.VSParameterEnum.BUFlightMode);
                        ret.AddToExpected(ObbeNor.VSParameterEnum.BUFlightModeStatus);
                        ret.AddToExpected(ObbeNor.VSParameterEnum.BUWiFiSsid);
                        ret.AddToExpected(ObbeNor.VSParameterEnum.BUWiFiState);
                        ret.AddToExpected(ObbeNor.VSParameterEnum.BUWiFiStatus);
                        ret.AddToExpected(ObbeNor.VSParameterEnum.BUWiFiSignalStrength);
                    }
                    else if (args[i].StartsWith("keep-alive", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Never ends; later arguments are not handled and no result is printed, so
                        // the process runs until killed, for example by another copy started with
                        // /kill and the same IP.
                        while(true)
                        {
                            Console.WriteLine("Staying alive");
                            Thread.Sleep(10000);
                        }
                    }
                    else if (args[i].StartsWith("set-wifi", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Only a flag acted on after the loop, so /ssid:, /user: and /pass: may
                        // come before or after set-wifi.
                        set_wifi = true;
                    }

                    // monikers
                    else if (args[i].StartsWith("/ssid:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ssid = args[i].Substring("/ssid:".Length);
                    }
                    else if (args[i].StartsWith("/pass:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        pass = args[i].Substring("/pass:".Length);
                    }
                    else if (args[i].StartsWith("/user:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        user = args[i].Substring("/user:".Length);
                    }
                }

                if (set_wifi)
                {
                    // Registering before the credentials are sent lets state changes caused by the
                    // connect request reach the handler.
                    AutoResetEvent wifiWaiter = new AutoResetEvent(false);

                    vscom.ParameterManager.Register(new ObbeNor.VSParameterEnum[]
                    {
                        ObbeNor.VSParameterEnum.BUWiFiState,
                        ObbeNor.VSParameterEnum.BUWiFiStatus,
                        ObbeNor.VSParameterEnum.BUWiFiSsid
                    });

                    // A change of any of the three parameters releases the wait, so it ends on the
                    // first change, not when the connection completes; the handler stays attached
                    // until DisconnectEvents.
                    vscom.ParameterManager.ParameterChanged += delegate (object sender, ObbeNor.VSParameterEnum paramEnum, object paramValue)
                    {
                        if (paramEnum == ObbeNor.VSParameterEnum.BUWiFiState)
                            wifiWaiter.Set();
                        if (paramEnum == ObbeNor.VSParameterEnum.BUWiFiStatus)
                            wifiWaiter.Set();
                        if (paramEnum == ObbeNor.VSParameterEnum.BUWiFiSsid)
                            wifiWaiter.Set();
                    };

                    // Credentials and the adhoc flag are written first and the connect event is
                    // emitted last, so all values are already sent when the unit is asked to
                    // connect.
                    vscom.ParameterManager.SetOnServer(ObbeNor.VSParameterEnum.BUConnectToSsid, ssid);
                    vscom.ParameterManager.SetOnServer(ObbeNor.VSParameterEnum.BUConnectToUsername, user);
                    vscom.ParameterManager.SetOnServer(ObbeNor.VSParameterEnum.BUConnectToPassword, pass);
                    vscom.ParameterManager.SetOnServer(ObbeNor.VSParameterEnum.BUConnectToAdhoc, false);
                    vscom.ParameterManager.EmitEventToServer(ObbeNor.VSParameterEnum.BUEventConnectToWiFi);

                    // wait up to 10 sec for action, if it fails don't care, we try to finish apparently
                    wifiWaiter.WaitOne(10000);
                }

                Execute(ret, vscom);

                vscom.ParameterManager.DisconnectEvents();
                vscom.Disconnect();
                vscom = null;

                // Indented JSON by default; /xml switches to the XmlSerializer form from
                // ToXMLString.
                if (!xml)
                    Console.WriteLine(JsonConvert.SerializeObject(ret, Newtonsoft.Json.Formatting.Indented));
                else
                    Console.WriteLine(ret.ToXMLString());
            }
            catch(Exception ex)
            {
                // Cleanup is best effort: its own errors are swallowed so the original exception
                // is the one printed. That includes a null vscom, when the failure came after the
                // normal cleanup.
                try
                {
                    vscom.ParameterManager.DisconnectEvents();
                    vscom.Disconnect();
                    vscom = null;
                }
                catch { }

                Console.WriteLine(ex);
                // Exit code 1 marks failure; the help path and a successful run end with 0.
                Environment.Exit(1);
            }
        }

        static void Help()
        {
            Console.WriteLine("linkbox-tool");
            Console.WriteLine("Tool to viewing linkbox parameters and performing simple changes");
            Console.WriteLine("Usage: ");
            Console.WriteLine("linkbox-tool <IP> (/xml) (/kill) <CMD_1> (<CMD_2> <CMD_3> .. <CMD_N>)");

            Console.WriteLine("CMD:");
            Console.WriteLine("   get-wifi");
            Console.WriteLine("   keep-alive");
            Console.WriteLine("   set-wifi /ssid:<SSID> /user:<USER> /pass:<PASS>");
        }

        /// <summary>
        /// Waits until every queued parameter has reported a change, then reads each current value
        /// from the manager and adds it to ret in queue order.
        /// </summary>
        protected static void Execute(ReturnValue ret, ObbeNor.VSCom vscom)
        {
            // The handler empties ret.all as values arrive, so this copy keeps the full list for
            // the output loop.
            var templist = new List<ObbeNor.VSParameterEnum>();
            foreach (var e in ret.all)
            {
                templist.Add(e);
            }

            var waitHandle = new AutoResetEvent(false);
            // Paired parameters count as one: a change of either WiFi state or status removes
            // both, and likewise for the two flight-mode parameters. Example: queue [BUWiFiState,
            // BUWiFiStatus, BUSerial]; a BUWiFiStatus change leaves [BUSerial], then a BUSerial
            // change leaves [] and sets the handle.
            Action<object, ObbeNor.VSParameterEnum, object> action = (object sender, ObbeNor.VSParameterEnum par, object val) =>
            {
                // special case 1.
                if (par == ObbeNor.VSParameterEnum.BUWiFiStatus || par == ObbeNor.VSParameterEnum.BUWiFiState)
                {
                    if (ret.all.Contains(ObbeNor.VSParameterEnum.BUWiFiStatus))
                        ret.all.Remove(ObbeNor.VSParameterEnum.BUWiFiStatus);
                    if (ret.all.Contains(ObbeNor.VSParameterEnum.BUWiFiState))
                        ret.all.Remove(ObbeNor.VSParameterEnum.BUWiFiState);
                }

                // special case 2.
                else if (par == ObbeNor.VSParameterEnum.BUFlightMode || par == ObbeNor.VSParameterEnum.BUFlightModeStatus)
                {
                    if (ret.all.Contains(ObbeNor.VSParameterEnum.BUFlightMode))
                        ret.all.Remove(ObbeNor.VSParameterEnum.BUFlightMode);
                    if (ret.all.Contains(ObbeNor.VSParameterEnum.BUFlightModeStatus))
                        ret.all.Remove(ObbeNor.VSParameterEnum.BUFlightModeStatus);
                }

                else if (ret.all.Contains(par))
                    ret.all.Remove(par);

                // Only an empty queue signals, so changes to parameters that were never queued do
                // not end the wait.
                if (ret.all.Count == 0)
                    waitHandle.Set();
            };

            // Attached before Register so values delivered during registration are counted.
            vscom.ParameterManager.ParameterChanged += action;
            vscom.ParameterManager.Register(ret.all.ToArray());

            // With nothing queued, for example when set-wifi was the only command, nothing will
            // arrive, so the wait is released at once.
            if (ret.all.Count == 0)
            {
                waitHandle.Set();
            }

            // Ten seconds for all values together; the check after it throws if anything is still
            // queued.
            if (!waitHandle.WaitOne(10000))
                throw new TimeoutException("Timeout waiting for parameters");

            if (ret.all.Count != 0)
                throw new TimeoutException("Unable to get all parameters");

            foreach (var e in templist)
            {

                switch (e)
                {
                    case ObbeNor.VSParameterEnum.BUWiFiSignalStrength:
                        // A decimal comma becomes a dot, so "-61,5" is output as "-61.5".
                        var signalStr = (vscom.ParameterManager[e] as string).Replace(",",".");
                        ret.AddValue("wifi-signal", signalStr);

                        break;

                    case ObbeNor.VSParameterEnum.BUWiFiSsid:
                        var ssidStr = vscom.ParameterManager[e] as string;
                        ret.AddValue("wifi-ssid", ssidStr);

                        break;

                    case ObbeNor.VSParameterEnum.BUWiFiState:
                        // The code goes through ToString and int.Parse, so it may come as a number
                        // or as numeric text; non-integer text throws FormatException, and Main's
                        // catch ends the run. A null value adds no keys.
                        var wifiStateCode = vscom.ParameterManager[e];
                        if (wifiStateCode != null)
                        {
                            var stateEnum = (ObbeNor.NetworkStateEnum)int.Parse(wifiStateCode.ToString());

                            // DISCONNECTED gives connected False and connecting False, ACTIVATED
                            // gives True and False, and every other state counts as still
                            // connecting.
                            if (stateEnum == ObbeNor.NetworkStateEnum.NETWORK_STATE_DISCONNECTED)
                            {
                                ret.AddValue("wifi-connected", false.ToString());
                                ret.AddValue("wifi-connecting", false.ToString());
                            } else if (stateEnum == ObbeNor.NetworkStateEnum.NETWORK_STATE_ACTIVATED)
                            {
                                ret.AddValue("wifi-connected", true.ToString());
                                ret.AddValue("wifi-connecting", false.ToString());
                            } else
                            {
                                ret.AddValue("wifi-connected", false.ToString());
                                ret.AddValue("wifi-connecting", true.ToString());
                            }
                        }

                        break;

                    case ObbeNor.VSParameterEnum.BUWiFiStatus:
                        // Same three-way mapping for the status code; with get-wifi both state and
                        // status are queued, so wifi-connected and wifi-connecting can each appear
                        // twice, and the values list keeps both.
                        var wifiStatus = vscom.ParameterManager[e];
                        if (wifiStatus != null)
                        {
                            var wifiEnum = (ObbeNor.BUWiFiStatusEnum)int.Parse(wifiStatus.ToString());

                            if (wifiEnum == ObbeNor.BUWiFiStatusEnum.NM_DEVICE_STATE_DISCONNECTED)
                            {
                                ret.AddValue("wifi-connected", false.ToString());
                                ret.AddValue("wifi-connecting", false.ToString());
                            }
                            else if (wifiEnum == ObbeNor.BUWiFiStatusEnum.NM_DEVICE_STATE_ACTIVATED)
                            {
                                ret.AddValue("wifi-connected", true.ToString());
                                ret.AddValue("wifi-connecting", false.ToString());
                            }
                            else
                            {
                                ret.AddValue("wifi-connected", false.ToString());
                                ret.AddValue("wifi-connecting", true.ToString());
                            }
                        }

                        break;

                    case ObbeNor.VSParameterEnum.BUFlightModeStatus:
                        var inFlight = vscom.ParameterManager[e];
                        // Only the text "0" yields True; any other value yields False.
                        var isInFlight = inFlight.ToString() == "0";
                        ret.AddValue("wifi-flightmode", isInFlight.ToString());
                        break;

                    case ObbeNor.VSParameterEnum.BUFlightMode:
                        var flightMode = vscom.ParameterManager[e].ToString();
                        // bool.Parse accepts True or False in any letter case and throws
                        // FormatException on other text; this case and the status case both write
                        // wifi-flightmode, so the key can appear twice.
                        var b = bool.Parse(flightMode);
                        ret.AddValue("wifi-flightmode", b.ToString());
                        break;

                    case ObbeNor.VSParameterEnum.BUSerial:
                        var serial = vscom.ParameterManager[e];
                        // A null serial or name throws here, and Main reports it as a failure.
                        ret.AddValue("serial", serial.ToString());
                        break;

                    case ObbeNor.VSParameterEnum.LinkBoxName:
                        var name = vscom.ParameterManager[e];
                        ret.AddValue("name", name.ToString());
                        break;
                }
            }
        }

    }

    /// <summary>
    /// StringWriter reports UTF-16 by default, and XmlSerializer copies the writer's encoding into
    /// the XML declaration; this override makes it declare utf-8.
    /// </summary>
    public sealed class Utf8StringWriter : System.IO.StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }

    public class ReturnValue
    {
        public string ip
        {
            get;
            set;
        }

        public List<KeyValuePair<string, string>> values
        {
            get;
            set;
        }

        /// <summary>
        /// XmlIgnore keeps the queue of awaited parameters out of the XML, leaving ip and values.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public List<ObbeNor.VSParameterEnum> all = new List<ObbeNor.VSParameterEnum>();

        public ReturnValue()
        {
            values = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// No duplicate check; each call appends, even for a parameter already queued.
        /// </summary>
        public void AddToExpected(ObbeNor.VSParameterEnum parameter) { all.Add(parameter); }
        public void AddValue(string k, string v) { values.Add(new KeyValuePair<string, string>(k, v)); }

        public string ToXMLString()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ReturnValue));
            Utf8StringWriter writer = new Utf8StringWriter();
            serializer.Serialize(writer, this);
            return writer.ToString();
        }

        /// <summary>
        /// Inside ReturnValue this nested struct is found before
        /// System.Collections.Generic.KeyValuePair, so values and AddValue use it. Its properties
        /// are settable because XmlSerializer writes only public read-write members. XmlType names
        /// each XML entry Data.
        /// </summary>
        [Serializable]
        [JsonObject(Id = "Data")]
        [XmlType(TypeName = "Data")]
        public struct KeyValuePair<K, V>
        {
            public KeyValuePair(K k, V v)
            {
                // Assigning default first makes every field definitely assigned, which the struct
                // constructor needs before it can call the property setters.
                this = default(KeyValuePair<K, V>);
                this.Key = k;
                this.Value = v;
            }
            
            public K Key { get; set; }
            
            public V Value { get; set; }
        }
    }
}
