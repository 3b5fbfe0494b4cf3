/*
 * Turns a raw serial text stream into status values, configuration values and log lines that a
 * poller collects. AddData appends incoming chunks to a shared buffer, handles each complete line
 * and keeps the unfinished tail, and Poll hands out and clears what has been gathered. All state
 * is static, and both methods lock on SerialData while they work. A setup session, opened by a
 * line containing [SERIALSETUP], gathers STATUS and DCFG key-value lines. It ends on a finish line
 * or after 5 seconds without setup lines, and Poll then releases the gathered values as one
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaVan
{
    class SerialDataParser
    {
        /// <summary>
        /// Holds the text after the last newline until the rest of that line arrives.
        /// </summary>
        public static string SerialBuffer = string.Empty;
        public static DateTime LastSerialDataTime = DateTime.UtcNow;

        /// <summary>
        /// Time of the last setup line in an open session, where null means no session is open.
        /// </summary>
        public static DateTime? SerialSetupTime = null;
        public static bool isSerialSetupFinished = true;
        public static bool isConfigChanged = false;
        public static List<string> sendSerialDataList = new List<string>();

        public class SerialDataDesc
        {
            public Dictionary<string, string> Status { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, string> Config { get; set; } = new Dictionary<string, string>();
            public List<string> Log { get; set; } = new List<string>();
        }

        public static SerialDataDesc SerialData = new SerialDataDesc();
        /// <summary>
        /// While set, log lines are dropped. It marks a device restart and lasts until 2 seconds
        /// pass or a version line arrives.
        /// </summary>
        private static DateTime? hiddenSerialTS = null;

        public static void AddData(string data)
        {
            lock (SerialData)
            {
                // Expiry is checked only when new data arrives, at the start of each call.
                if (hiddenSerialTS != null)
                {
                    if ((DateTime.UtcNow - hiddenSerialTS.Value).TotalMilliseconds >= 2000)
                    {
                        hiddenSerialTS = null;
                    }
                }
                if (data.Contains("Wrong"))
                {
                    data = (data??"");
                }
                SerialBuffer += data;
                if (SerialBuffer.Contains("\n"))
                {
                    // The last element is the text after the final newline, or empty if the chunk
                    // ended with one, so the loop skips it.
                    string[] lines = SerialBuffer.Split(new char[] { '\n' });
                    for (int i = 0; i < lines.Length - 1; i++)
                    {
                        string s = lines[i].Trim();
                        {
                            // Boot lines clear the log only at the start of a restart window.
                            // Repeated boot lines inside the window just restart its 2 second
                            // timer.
                            if (s.Equals("RESTART!") || s.StartsWith("rst:0x") || s.StartsWith("load:0x") || s.StartsWith("NodeMCU ESP32 build "))
                            {
                                if (hiddenSerialTS == null)
                                {
                                    SerialData.Log.Clear();
                                }
                                hiddenSerialTS = DateTime.UtcNow;
                            }
                            // A leading prompt character is removed before any prefix test.
                            if (s.StartsWith(">"))
                            {
                                s = s.Substring(1).Trim();
                            }
                            if (s.StartsWith("VERSION: v"))
                            {
                                // Substring(9) keeps the v, so "VERSION: v1.4" stores "v1.4".
                                SerialData.Status["comp_fwv"] = s.Substring(9);
                                hiddenSerialTS = null;
                            }
                            if (s.StartsWith("PRODUCT: "))
                            {
                                SerialData.Status["comp_productName"] = s.Substring(9);
                            }
                            if (s.StartsWith("FW: "))
                            {
                                SerialData.Status["fwPos"] = s.Substring(4);
                            }

                            // Only this marker opens a session, and the prefixed lines below only
                            // extend one already open. Since the session is now open, this same
                            // line also enters the session branch, matches nothing there, and is
                            // not logged.
                            if (s.Contains("[SERIALSETUP]"))
                            {
                                ActivateSerialSetup();
                            }
                            if (s.StartsWith("Config changed"))
                            {
                                isConfigChanged = true;
                            }
                            if (s.StartsWith("File packet loss"))
                            {
                                sendSerialDataList.Clear();
                            }

                            // While a session is open, lines not recognized here are dropped
                            // instead of logged.
                            if (SerialSetupTime != null && !isSerialSetupFinished)
                            {

                                if (s.StartsWith("SERIALSETUP: "))
                                {
                                    ActivateSerialSetup();
                                }
                                else
                                        if (s.StartsWith("STATUS: "))
                                {
                                    // Splits on every '=', so a value that contains '=' gives more
                                    // than two parts and the line is ignored.
                                    var statusKV = s.Substring(8).Split(new char[] { '=' });
                                    if (statusKV.Length == 2)
                                    {
                                        ActivateSerialSetup();
                                        SerialData.Status[statusKV[0]] = statusKV[1];
                                    }
                                }
                                else
                                        if (s.StartsWith("Serialsetup finished"))
                                {
                                    isSerialSetupFinished = true;
                                }
                                else
                                            if (s.StartsWith("DCFG: "))
                                {
                                    // The limit of 2 keeps any '=' in the value, so "DCFG:
                                    // url=a=b" stores key url with value a=b.
                                    var configKV = s.Substring(6).Split(new string[]{ "=" }, 2, StringSplitOptions.None);
                                    if (configKV.Length == 2)
                                    {
                                        ActivateSerialSetup();
                                        SerialData.Config[configKV[0]] = configKV[1];
                                    }
                                }
                            }
                            else
                            {
                                // Outside a session, non-empty lines go to the log unless a
                                // restart window is active or isAllowLog rejects them.
                                if (s.Length > 0)
                                {
                                    if (hiddenSerialTS == null)
                                    {
                                        if (isAllowLog(s))
                                        {
                                            SerialData.Log.Add(s);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (lines.Length > 0)
                    {
                        // Keeps only the trailing partial line. For a buffer of a, newline, bc the
                        // lines are a and bc, and the buffer becomes bc.
                        SerialBuffer = SerialBuffer.Substring(SerialBuffer.Length - lines[lines.Length - 1].Length);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for the setup protocol lines and for a set of boot, network and system-log
        /// prefixes. A line starting with [ is dropped unless it starts with [SIM.
        /// </summary>
        static bool isAllowLog(string s)
        {
            bool skip = false;

            if (s.Equals("Event removed") ||
                s.StartsWith("SERIALSETUP: ") || s.StartsWith("STATUS: ") || s.StartsWith("DCFG: ") ||
                s.StartsWith("Subscribe timeout") ||
                s.StartsWith("DNS IP: ") || s.StartsWith("Phone: open ") || s.Equals("DNS check OK") || s.StartsWith("firing UDP ") ||
                s.StartsWith("I (") || s.Contains("[0;32mI (") || s.StartsWith("E (") || s.Contains("[0;31mE (") || s.Contains("[0;32mE (") || s.Contains("[0;33mW (") ||
                s.StartsWith("ets ") || s.StartsWith("Phone: resolving server") || s.Contains("mmu set") || s.StartsWith("stdin") || (s.StartsWith("[") && !s.StartsWith("[SIM")) || s.Contains("phy_init") ||
                s.StartsWith("Serialsetup finished"))
            {
                skip = true; // for skip some info logs
            }

            if (s.StartsWith("Lua error:"))
            {
                skip = true;
            }

            return !skip;
        }


        /// <summary>
        /// Returns null when there is nothing new. A session snapshot is released once the session
        /// is finished or its last setup line is 5 seconds old. The live dictionaries are then
        /// cleared, so each value is delivered once.
        /// </summary>
        public static SerialDataDesc Poll()
        {
            SerialDataDesc data = null;

            lock (SerialData)
            {
                if (SerialSetupTime != null)
                {
                    if ((DateTime.UtcNow - SerialSetupTime.Value).TotalMilliseconds >= 5000 || isSerialSetupFinished)
                    {
                        data = new SerialDataDesc();
                        foreach (string s in SerialData.Status.Keys)
                        {
                            data.Status[s] = SerialData.Status[s];
                        }
                        foreach (string s in SerialData.Config.Keys)
                        {
                            data.Config[s] = SerialData.Config[s];
                        }
                        SerialData.Status.Clear();
                        SerialData.Config.Clear();

                        // Resetting here closes the session, so later STATUS or DCFG lines are
                        // ignored until another [SERIALSETUP] line arrives.
                        SerialSetupTime = null;
                        isSerialSetupFinished = true;
                    }
                }

                // A firmware position is sent on its own only when no snapshot was taken.
                // Otherwise it already went out in the copied Status.
                if (data == null && SerialData.Status.ContainsKey("fwPos"))
                {
                    data = new SerialDataDesc();
                    data.Status["fwPos"] = SerialData.Status["fwPos"];
                    SerialData.Status.Remove("fwPos");
                }

                if (SerialData.Log.Count > 0)
                {
                    if (data == null)
                    {
                        data = new SerialDataDesc();
                    }
                    // Log lines are moved rather than copied, so each line is returned by only one
                    // Poll.
                    foreach (var s in SerialData.Log)
                    {
                        data.Log.Add(s);
                    }
                    SerialData.Log.Clear();
                }
            }

            return data;
        }

        /// <summary>
        /// Opening a session wipes Status and Config, including the version and product values
        /// stored from earlier lines. Each later call only refreshes the timestamp that Poll's 5
        /// second timeout measures from.
        /// </summary>
        private static void ActivateSerialSetup()
        {
            if (SerialSetupTime == null)
            {
                SerialData.Status.Clear();
                SerialData.Config.Clear();

                isSerialSetupFinished = false;
            }
            SerialSetupTime = DateTime.UtcNow;
        }
    }
}
