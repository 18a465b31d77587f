// Stand-in for the LinkBox unit (a device): `LinkBoxUnit <address> [Name=Value ...]` listens on
// <address>:7558, holds the values given and serves the line protocol of stubs/VsComLibPort to
// each tool that connects, until it is ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LinkBoxUnit
{
    class Program
    {
        private static Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// Each connected tool's writer with the names it registered. Guarded, like values, by a
        /// lock on values.
        /// </summary>
        private static Dictionary<StreamWriter, HashSet<string>> tools = new Dictionary<StreamWriter, HashSet<string>>();

        static void Main(string[] args)
        {
            for (var i = 1; i < args.Length; i++)
            {
                var pair = args[i].Split(new char[] { '=' }, 2);
                values[pair[0]] = pair[1];
            }

            var listener = new TcpListener(IPAddress.Parse(args[0]), 7558);
            listener.Start();
            Console.WriteLine("listening on {0}:7558", args[0]);

            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        /// <summary>
        /// Sends READY, then answers the tool's lines: REGISTER sends the values held for the
        /// names, SET holds a value, EVENT BUEventConnectToWiFi joins the network given in
        /// BUConnectToSsid.
        /// </summary>
        static void Serve(TcpClient client)
        {
            var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
            writer.AutoFlush = true;
            var registered = new HashSet<string>();

            try
            {
                lock (values)
                {
                    tools[writer] = registered;
                    writer.WriteLine("READY");
                }

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Split(new char[] { ' ' }, 3);
                    lock (values)
                    {
                        if (parts[0] == "REGISTER")
                        {
                            foreach (var name in line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                registered.Add(name);
                                if (values.ContainsKey(name))
                                    writer.WriteLine("VALUE " + name + " " + values[name]);
                            }
                        }
                        else if (parts[0] == "SET")
                        {
                            Change(parts[1], parts[2]);
                        }
                        else if (parts[0] == "EVENT" && parts[1] == "BUEventConnectToWiFi")
                        {
                            string ssid;
                            values.TryGetValue("BUConnectToSsid", out ssid);
                            Change("BUWiFiSsid", ssid ?? "");
                            Change("BUWiFiState", "11");
                            Change("BUWiFiStatus", "100");
                        }
                    }
                }
            }
            catch (IOException)
            {
            }

            lock (values)
            {
                tools.Remove(writer);
            }
            client.Close();
        }

        /// <summary>
        /// Holds the value and sends it to every tool that registered the name.
        /// </summary>
        static void Change(string name, string value)
        {
            values[name] = value;
            foreach (var tool in tools)
            {
                if (tool.Value.Contains(name))
                    tool.Key.WriteLine("VALUE " + name + " " + value);
            }
        }
    }
}
