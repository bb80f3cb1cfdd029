// Stand-in for a driver board (a device), written from what the studio sends and expects:
// it checks each line's ",h<hash>", answers the handshake, acknowledges commands, keeps the
// effectors, curves and firmware image it was sent, and can send requests to the studio on demand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BotTangoSerial;

namespace DeviceEmulator
{
    public class Board
    {
        private static readonly HashSet<string> CurveWords = new HashSet<string> { "sC", "sCI", "sCC", "sCCI", "sCO", "sCT" };

        private readonly object sync = new object();
        private readonly object writeLock = new object();
        private readonly ManualResetEventSlim closed = new ManualResetEventSlim(false);
        private readonly string driverVersion;
        private TcpClient tcp;
        private Stream stream;

        public List<string> Received { get; } = new List<string>();
        public Dictionary<string, List<string[]>> Curves { get; } = new Dictionary<string, List<string[]>>();
        public Dictionary<string, string[]> Effectors { get; } = new Dictionary<string, string[]>();
        public long LastSyncTime { get; private set; }
        public int FirmwareChunks { get; private set; }
        /// <summary>The firmware image begun by "fwB,&lt;size&gt;" and filled by the "fwC" chunks.</summary>
        public byte[] Firmware { get; private set; }
        public bool AutoAnswer { get; set; } = true;
        public bool IsClosed => closed.IsSet;

        /// <summary>Raised on the reader thread for each line received, after the board has handled it.</summary>
        public event Action<string> LineReceived;

        public Board(string driverVersion = "0.7.0a1")
        {
            this.driverVersion = driverVersion;
        }

        /// <summary>Connects to the studio's listener, retrying until timeoutMs has passed.</summary>
        public void ConnectTcp(string host, int port, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                TcpClient client = new TcpClient { NoDelay = true };
                try
                {
                    client.Connect(host, port);
                    tcp = client;
                    Start(client.GetStream(), host + ":" + port);
                    return;
                }
                catch (SocketException)
                {
                    client.Dispose();
                    if (DateTime.UtcNow >= end) throw;
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>Opens a serial device path (for example one end of a socat pty pair) as a file.</summary>
        public void OpenSerial(string path)
        {
            Start(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0), path);
        }

        private void Start(Stream s, string where)
        {
            stream = s;
            closed.Reset();
            Console.Error.WriteLine("-- connected to " + where);
            new Thread(ReadLoop) { IsBackground = true, Name = "board-reader" }.Start();
        }

        /// <summary>Sends one line (a newline is added) to the studio.</summary>
        public void Send(string line)
        {
            Stream s = stream;
            if (s == null || closed.IsSet)
            {
                Console.Error.WriteLine("-- not connected, dropped: " + line);
                return;
            }
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            try
            {
                lock (writeLock)
                {
                    s.Write(bytes, 0, bytes.Length);
                    s.Flush();
                }
                Console.WriteLine(">> " + line);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Console.Error.WriteLine("-- send failed: " + e.Message);
            }
        }

        /// <summary>Closes the connection or file; the studio sees the socket close.</summary>
        public void Close()
        {
            if (closed.IsSet) return;
            closed.Set();
            try { tcp?.Close(); } catch (Exception) { }
            try { stream?.Dispose(); } catch (Exception) { }
        }

        /// <summary>Blocks until the connection closes (or timeoutMs passes); true when closed.</summary>
        public bool WaitClosed(int timeoutMs = Timeout.Infinite)
        {
            return closed.Wait(timeoutMs);
        }

        public string[] ReceivedSnapshot()
        {
            lock (sync)
            {
                return Received.ToArray();
            }
        }

        /// <summary>Polls condition (under the board's lock) until it holds or timeoutMs passes.</summary>
        public bool WaitFor(Func<Board, bool> condition, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                lock (sync)
                {
                    if (condition(this)) return true;
                }
                if (DateTime.UtcNow >= end) return false;
                Thread.Sleep(20);
            }
        }

        private void ReadLoop()
        {
            StringBuilder line = new StringBuilder();
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while (!closed.IsSet && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        char c = (char)buffer[i];
                        if (c != '\n')
                        {
                            line.Append(c);
                            continue;
                        }
                        string text = line.ToString().TrimEnd('\r');
                        line.Clear();
                        if (text.Length > 0) OnLine(text);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
            }
            if (!closed.IsSet) Console.Error.WriteLine("-- connection closed");
            Close();
        }

        private void OnLine(string line)
        {
            lock (sync)
            {
                Received.Add(line);
            }
            Console.WriteLine("<< " + line);

            string answer;
            int at = line.LastIndexOf(",h", StringComparison.Ordinal);
            if (at < 0 || !int.TryParse(line.Substring(at + 2), out int hash) || hash != CommandHasher.Hash(line.Substring(0, at)))
            {
                answer = "HASH_FAIL";
            }
            else
            {
                answer = Handle(line.Substring(0, at), "");
            }
            if (AutoAnswer) Send(answer);
            LineReceived?.Invoke(line);
        }

        /// <summary>Handles one payload for this board (prefix "") or a child (prefix "child/"), returning the answer.</summary>
        private string Handle(string payload, string prefix)
        {
            string[] t = payload.Split(',');
            string word = t[0];
            if (word == "hRQ")
            {
                return "HSK," + driverVersion;
            }
            if (word == "sR" && t.Length >= 3)
            {
                string child = t[1];
                string inner = payload.Substring(word.Length + child.Length + 2);
                return "uR," + child + "," + Handle(inner, prefix + child + "/");
            }
            lock (sync)
            {
                if (word.StartsWith("r", StringComparison.Ordinal) && t.Length > 1)
                {
                    Effectors[prefix + t[1]] = t;
                }
                else if (word == "xE" && t.Length > 1)
                {
                    Effectors.Remove(prefix + t[1]);
                }
                else if (CurveWords.Contains(word) && t.Length > 1)
                {
                    AddCurve(prefix, t);
                }
                else if (word == "sSY")
                {
                    StoreSync(prefix, payload.Length > 4 ? payload.Substring(4) : "");
                }
                else if (word == "tSYN" && t.Length > 1 && long.TryParse(t[1], out long ms))
                {
                    LastSyncTime = ms;
                }
                else if (word == "STOP")
                {
                    foreach (string key in Curves.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList()) Curves.Remove(key);
                }
                else if (word == "fwB" && t.Length > 1 && int.TryParse(t[1], out int size))
                {
                    Firmware = new byte[size];
                }
                else if (word == "fwC")
                {
                    FirmwareChunks++;
                    byte[] chunk = t.Length > 2 ? Convert.FromBase64String(t[2]) : new byte[0];
                    if (Firmware == null || !int.TryParse(t[1], out int offset) || offset < 0 || offset + chunk.Length > Firmware.Length)
                    {
                        return "fwF,chunk outside the image";
                    }
                    Array.Copy(chunk, 0, Firmware, offset, chunk.Length);
                }
            }
            return "OK";
        }

        /// <summary>
        /// A synchronized batch: groups split by '*', each group "word,args;args;..." where only the
        /// first command of a group carries the word. A command that starts with its own curve word keeps it.
        /// </summary>
        private void StoreSync(string prefix, string body)
        {
            foreach (string group in body.Split('*'))
            {
                string word = null;
                foreach (string part in group.Split(';'))
                {
                    string[] t = part.Split(',');
                    if (CurveWords.Contains(t[0])) word = t[0];
                    else if (word != null && part.Length > 0) t = new[] { word }.Concat(t).ToArray();
                    if (word != null && t.Length > 1) AddCurve(prefix, t);
                }
            }
        }

        private void AddCurve(string prefix, string[] tokens)
        {
            string key = prefix + tokens[1];
            if (!Curves.TryGetValue(key, out List<string[]> list))
            {
                Curves[key] = list = new List<string[]>();
            }
            list.Add(tokens);
        }
    }
}
