// Stand-in for the Dynamixel servo bus SDK and its servos (a device), written from its only caller,
// src/DynamixelBridge.cs: an in-memory bus, not the vendor's library. Ports open by name, servos hold register
// tables, single/sync/bulk reads and writes act on them and leave result and error codes where the bridge reads
// them. The SDK members below are the ones the bridge calls; the "Bus setup and inspection" members at the end are
// not SDK API: tests and the start use them to build the bus and look at it. One lock guards everything (the bridge
// runs on a worker thread).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace dynamixel_sdk
{
#pragma warning disable CS8981 // the lower-case name is the one the caller uses
    public static class dynamixel
    {
        // Communication results (getLastTxRxResult).
        public const int COMM_SUCCESS = 0;          // packet sent; status packet (if one is due) came back
        public const int COMM_TX_FAIL = -1001;      // port number unknown or not open: nothing sent
        public const int COMM_TX_ERROR = -2000;     // group with no params: nothing sent
        public const int COMM_RX_TIMEOUT = -3001;   // no status packet: id not on the bus, or on the other protocol
        // Status packet error bits (getLastRxPacketError); only single reads/writes get a status packet.
        public const byte ERR_ACCESS = 0x08;        // register range runs past the end of the servo's table
        public const int RegisterTableSize = 1024;
        public const int MaxPackets = 10000;        // Packets keeps the newest this many
        const int MaxGroups = 1024;                 // the bridge never frees groups; the oldest are dropped
        static readonly int[] StandardBaudRates = { 9600, 19200, 38400, 57600, 115200, 230400, 250000, 460800,
            500000, 921600, 1000000, 2000000, 3000000, 4000000, 4500000 };

        /// <summary>One packet that went out on a bus. BulkWrite lists each (id, register) entry; Address/Length are 0.</summary>
        public class Packet
        {
            public string Kind;      // "Read", "Write", "SyncRead", "SyncWrite", "BulkWrite"
            public int PortNumber, Protocol, Result;
            public string PortName;
            public byte[] Ids;
            public ushort Address, Length;
            public override string ToString() =>
                $"{Kind} port {PortNumber} ({PortName}) p{Protocol} ids [{string.Join(",", Ids)}] @{Address}x{Length} -> {Result}";
        }

        class Servo { public int Protocol; public byte[] Table = new byte[RegisterTableSize]; }
        class Bus { public int[] BaudRates; public Dictionary<byte, Servo> Servos = new Dictionary<byte, Servo>(); }
        class Port { public string Name; public bool Open; public int BaudRate; public int LastResult = COMM_TX_FAIL; public byte LastError; }
        class Param { public byte Id; public ushort Address, Length; public uint Data; }
        class Group
        {
            public string Kind; public int Port, Protocol; public ushort Address, Length;
            public List<Param> Params = new List<Param>();
            public Dictionary<byte, byte[]> ReadData = new Dictionary<byte, byte[]>();
        }

        static readonly object Sync = new object();
        static readonly Dictionary<string, Bus> buses = new Dictionary<string, Bus>();
        static readonly Dictionary<int, Port> ports = new Dictionary<int, Port>();
        static readonly Dictionary<int, Group> groups = new Dictionary<int, Group>();
        static readonly Queue<Packet> packets = new Queue<Packet>();
        static readonly Dictionary<string, IntPtr> texts = new Dictionary<string, IntPtr>(); // ANSI strings, kept for good
        static int nextPort, nextGroup;

        // ---- ports ----
        public static int portHandler(string port_name) { lock (Sync) { ports[nextPort] = new Port { Name = port_name }; return nextPort++; } }

        public static int packetHandler() => 0;

        /// <summary>Opens only a port whose name was given to AddBusPort (or AddServo).</summary>
        public static bool openPort(int port_num)
        {
            lock (Sync)
            {
                if (!ports.TryGetValue(port_num, out var p) || !buses.ContainsKey(p.Name)) return false;
                p.Open = true; p.BaudRate = 0;
                return true;
            }
        }

        /// <summary>Succeeds on an open port for a rate the bus was given, or any standard rate if it was given none.</summary>
        public static bool setBaudRate(int port_num, int baudrate)
        {
            lock (Sync)
            {
                if (!ports.TryGetValue(port_num, out var p) || !p.Open) return false;
                int[] allowed = buses[p.Name].BaudRates.Length > 0 ? buses[p.Name].BaudRates : StandardBaudRates;
                if (!allowed.Contains(baudrate)) return false;
                p.BaudRate = baudrate;
                return true;
            }
        }

        public static void closePort(int port_num) { lock (Sync) { if (ports.TryGetValue(port_num, out var p)) { p.Open = false; p.BaudRate = 0; } } }

        // ---- single reads and writes (a status packet comes back from the servo) ----
        public static void write1ByteTxRx(int port_num, int protocol_version, byte id, ushort address, byte data) => TxRx(port_num, protocol_version, id, address, 1, true, data);
        public static void write2ByteTxRx(int port_num, int protocol_version, byte id, ushort address, ushort data) => TxRx(port_num, protocol_version, id, address, 2, true, data);
        public static void write4ByteTxRx(int port_num, int protocol_version, byte id, ushort address, uint data) => TxRx(port_num, protocol_version, id, address, 4, true, data);
        public static byte read1ByteTxRx(int port_num, int protocol_version, byte id, ushort address) => (byte)TxRx(port_num, protocol_version, id, address, 1, false, 0);
        public static ushort read2ByteTxRx(int port_num, int protocol_version, byte id, ushort address) => (ushort)TxRx(port_num, protocol_version, id, address, 2, false, 0);
        public static uint read4ByteTxRx(int port_num, int protocol_version, byte id, ushort address) => TxRx(port_num, protocol_version, id, address, 4, false, 0);

        static uint TxRx(int port_num, int protocol, byte id, ushort address, ushort length, bool write, uint data)
        {
            lock (Sync)
            {
                var p = OpenPortOrFail(port_num);
                if (p == null) return 0;
                var s = Find(p, protocol, id);
                string kind = write ? "Write" : "Read";
                if (s == null) { Record(port_num, kind, protocol, new[] { id }, address, length, COMM_RX_TIMEOUT); return 0; }
                bool inTable = address + length <= RegisterTableSize;
                Record(port_num, kind, protocol, new[] { id }, address, length, COMM_SUCCESS, inTable ? (byte)0 : ERR_ACCESS);
                if (!inTable) return 0;
                if (write) { Put(s.Table, address, length, data); return 0; }
                return Get(s.Table, address, length);
            }
        }

        public static int getLastTxRxResult(int port_num, int protocol_version)
        {
            lock (Sync) return ports.TryGetValue(port_num, out var p) ? p.LastResult : COMM_TX_FAIL;
        }

        public static byte getLastRxPacketError(int port_num, int protocol_version)
        {
            lock (Sync) return ports.TryGetValue(port_num, out var p) ? p.LastError : (byte)0;
        }

        /// <summary>A readable text for a result code, as a pointer to an ANSI string (the bridge uses PtrToStringAnsi).</summary>
        public static IntPtr getTxRxResult(int protocol_version, int result) => Text(result switch
        {
            COMM_SUCCESS => "[TxRxResult] Communication success.",
            COMM_TX_FAIL => "[TxRxResult] Failed transmit instruction packet: port not open!",
            COMM_TX_ERROR => "[TxRxResult] Incorrect instruction packet: no parameters!",
            COMM_RX_TIMEOUT => "[TxRxResult] There is no status packet!",
            _ => "[TxRxResult] Unknown result " + result + "!",
        });

        public static IntPtr getRxPacketError(int protocol_version, byte error) => Text(
            error == 0 ? "[RxPacketError] No error." :
            (error & ERR_ACCESS) != 0 ? "[RxPacketError] Register address out of the control table!" :
            "[RxPacketError] Error 0x" + error.ToString("X2") + "!");

        // ---- sync write: one address/length, many ids; broadcast, so no status packet and missing ids go unnoticed ----
        public static int groupSyncWrite(int port_num, int protocol_version, ushort start_address, ushort data_length) =>
            NewGroup("SyncWrite", port_num, protocol_version, start_address, data_length);

        /// <summary>False for an unknown group, a repeated id, a length not 1..4 or a register past the table.</summary>
        public static bool groupSyncWriteAddParam(int group_num, byte id, uint data, ushort input_length)
        {
            lock (Sync)
            {
                var g = GroupOf(group_num, "SyncWrite");
                if (g == null || !Fits(g.Address, g.Length) || input_length < 1 || input_length > 4 || g.Params.Any(x => x.Id == id)) return false;
                g.Params.Add(new Param { Id = id, Address = g.Address, Length = g.Length, Data = Mask(data, input_length) });
                return true;
            }
        }

        public static void groupSyncWriteClearParam(int group_num) { lock (Sync) GroupOf(group_num, "SyncWrite")?.Params.Clear(); }
        public static void groupSyncWriteTxPacket(int group_num) => SendWrites(group_num, "SyncWrite");

        // ---- bulk write: (id, address, length, data) entries, one per id; a protocol 2.0 instruction; broadcast like sync write ----
        public static int groupBulkWrite(int port_num, int protocol_version) => NewGroup("BulkWrite", port_num, protocol_version, 0, 0);

        /// <summary>data_length bytes of the register are written; data is first cut to input_length (1..4) bytes.
        /// False for an unknown group, a protocol 1.0 group, an id already in the group, or a register past the table.</summary>
        public static bool groupBulkWriteAddParam(int group_num, byte id, ushort start_address, ushort data_length, uint data, ushort input_length)
        {
            lock (Sync)
            {
                var g = GroupOf(group_num, "BulkWrite");
                if (g == null || g.Protocol == 1 || !Fits(start_address, data_length) || input_length < 1 || input_length > 4
                    || g.Params.Any(x => x.Id == id)) return false;
                g.Params.Add(new Param { Id = id, Address = start_address, Length = data_length, Data = Mask(data, input_length) });
                return true;
            }
        }

        public static void groupBulkWriteClearParam(int group_num) { lock (Sync) GroupOf(group_num, "BulkWrite")?.Params.Clear(); }
        public static void groupBulkWriteTxPacket(int group_num) => SendWrites(group_num, "BulkWrite");

        static void SendWrites(int group_num, string kind)
        {
            lock (Sync)
            {
                var g = GroupOf(group_num, kind);
                if (g == null) return;
                var p = OpenPortOrFail(g.Port);
                if (p == null) return;
                if (g.Params.Count == 0) { SetResult(g.Port, COMM_TX_ERROR, 0); return; }
                foreach (var x in g.Params) { var s = Find(p, g.Protocol, x.Id); if (s != null) Put(s.Table, x.Address, x.Length, x.Data); }
                Record(g.Port, kind, g.Protocol, g.Params.Select(x => x.Id).ToArray(), g.Address, g.Length, COMM_SUCCESS);
            }
        }

        // ---- sync read: one address/length, many ids; each servo answers, a missing one means RX timeout ----
        public static int groupSyncRead(int port_num, int protocol_version, ushort start_address, ushort data_length) =>
            NewGroup("SyncRead", port_num, protocol_version, start_address, data_length);

        public static bool groupSyncReadAddParam(int group_num, byte id)
        {
            lock (Sync)
            {
                var g = GroupOf(group_num, "SyncRead");
                if (g == null || !Fits(g.Address, g.Length) || g.Params.Any(x => x.Id == id)) return false;
                g.Params.Add(new Param { Id = id, Address = g.Address, Length = g.Length });
                return true;
            }
        }

        /// <summary>Reads every id present; the result is COMM_RX_TIMEOUT if any id did not answer.</summary>
        public static void groupSyncReadTxRxPacket(int group_num)
        {
            lock (Sync)
            {
                var g = GroupOf(group_num, "SyncRead");
                if (g == null) return;
                g.ReadData.Clear();
                var p = OpenPortOrFail(g.Port);
                if (p == null) return;
                if (g.Params.Count == 0) { SetResult(g.Port, COMM_TX_ERROR, 0); return; }
                int result = COMM_SUCCESS;
                foreach (var x in g.Params)
                {
                    var s = Find(p, g.Protocol, x.Id);
                    if (s == null) { result = COMM_RX_TIMEOUT; continue; }
                    g.ReadData[x.Id] = s.Table.Skip(g.Address).Take(g.Length).ToArray();
                }
                Record(g.Port, "SyncRead", g.Protocol, g.Params.Select(x => x.Id).ToArray(), g.Address, g.Length, result);
            }
        }

        /// <summary>True if id answered the last TxRx and [address, address+data_length) lies in the group's range.</summary>
        public static bool groupSyncReadIsAvailable(int group_num, byte id, ushort address, ushort data_length)
        {
            lock (Sync)
            {
                var g = GroupOf(group_num, "SyncRead");
                return g != null && g.ReadData.ContainsKey(id) && data_length >= 1 && data_length <= 4
                    && address >= g.Address && address + data_length <= g.Address + g.Length;
            }
        }

        /// <summary>The little-endian value read for id, or 0 when not available.</summary>
        public static uint groupSyncReadGetData(int group_num, byte id, ushort address, ushort data_length)
        {
            lock (Sync)
                return groupSyncReadIsAvailable(group_num, id, address, data_length)
                    ? Get(groups[group_num].ReadData[id], address - groups[group_num].Address, data_length) : 0;
        }

        // ---- helpers (callers hold the lock, except Text which takes it) ----
        static Port OpenPortOrFail(int port_num)
        {
            if (ports.TryGetValue(port_num, out var p) && p.Open) return p;
            SetResult(port_num, COMM_TX_FAIL, 0);
            return null;
        }

        static Servo Find(Port p, int protocol, byte id) =>
            buses.TryGetValue(p.Name, out var b) && b.Servos.TryGetValue(id, out var s) && s.Protocol == protocol ? s : null;

        static bool Fits(int address, int length) => length >= 1 && length <= 4 && address + length <= RegisterTableSize;
        static uint Mask(uint data, int bytes) => bytes >= 4 ? data : data & ((1u << (8 * bytes)) - 1);
        static void Put(byte[] t, int address, int length, uint v) { for (int i = 0; i < length; i++) t[address + i] = (byte)(v >> (8 * i)); }
        static uint Get(byte[] t, int address, int length) { uint v = 0; for (int i = 0; i < length; i++) v |= (uint)t[address + i] << (8 * i); return v; }

        static void SetResult(int port_num, int result, byte error)
        {
            if (ports.TryGetValue(port_num, out var p)) { p.LastResult = result; p.LastError = error; }
        }

        static void Record(int port_num, string kind, int protocol, byte[] ids, ushort address, ushort length, int result, byte error = 0)
        {
            SetResult(port_num, result, error);
            packets.Enqueue(new Packet { Kind = kind, PortNumber = port_num, PortName = ports[port_num].Name, Protocol = protocol,
                Ids = ids, Address = address, Length = length, Result = result });
            while (packets.Count > MaxPackets) packets.Dequeue();
        }

        static int NewGroup(string kind, int port_num, int protocol, ushort address, ushort length)
        {
            lock (Sync)
            {
                groups.Remove(nextGroup - MaxGroups);
                groups[nextGroup] = new Group { Kind = kind, Port = port_num, Protocol = protocol, Address = address, Length = length };
                return nextGroup++;
            }
        }

        static Group GroupOf(int group_num, string kind) => groups.TryGetValue(group_num, out var g) && g.Kind == kind ? g : null;

        static IntPtr Text(string s)
        {
            lock (Sync) { if (!texts.TryGetValue(s, out var ptr)) texts[s] = ptr = Marshal.StringToHGlobalAnsi(s); return ptr; }
        }

        // ---- Bus setup and inspection (not SDK API) ----
        /// <summary>
        /// For a run from the start, the bus can be laid out by the DYNAMIXEL_BUS environment
        /// variable: "port:id/protocol,id/protocol;port2:...", e.g. "/dev/ttyDXL0:1/2,2/2".
        /// </summary>
        static dynamixel()
        {
            string layout = Environment.GetEnvironmentVariable("DYNAMIXEL_BUS");
            if (string.IsNullOrEmpty(layout)) return;
            foreach (string bus in layout.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] portAndServos = bus.Split(':');
                AddBusPort(portAndServos[0]);
                foreach (string servo in portAndServos[1].Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] idAndProtocol = servo.Split('/');
                    AddServo(portAndServos[0], byte.Parse(idAndProtocol[0]), int.Parse(idAndProtocol[1]));
                }
            }
        }

        /// <summary>Makes a port name known to the bus; no baud rates means any standard rate is accepted.</summary>
        public static void AddBusPort(string portName, params int[] baudRates)
        {
            lock (Sync) { if (!buses.TryGetValue(portName, out var b)) buses[portName] = b = new Bus(); b.BaudRates = baudRates ?? new int[0]; }
        }

        /// <summary>Puts a servo (zeroed register table) on the named bus, adding the port if it is unknown.</summary>
        public static void AddServo(string portName, byte id, int protocol)
        {
            if (protocol != 1 && protocol != 2) throw new ArgumentException("protocol must be 1 or 2");
            lock (Sync) { if (!buses.ContainsKey(portName)) AddBusPort(portName); buses[portName].Servos[id] = new Servo { Protocol = protocol }; }
        }

        public static uint ReadRegister(string portName, byte id, ushort address, ushort length)
        {
            lock (Sync) return Get(ServoAt(portName, id, address, length).Table, address, length);
        }

        /// <summary>Sets a register directly (e.g. a present position for the bridge to read).</summary>
        public static void WriteRegister(string portName, byte id, ushort address, ushort length, uint value)
        {
            lock (Sync) Put(ServoAt(portName, id, address, length).Table, address, length, value);
        }

        static Servo ServoAt(string portName, byte id, ushort address, ushort length)
        {
            if (!Fits(address, length)) throw new ArgumentOutOfRangeException(nameof(address), "register outside 1..4 bytes of the table");
            if (buses.TryGetValue(portName, out var b) && b.Servos.TryGetValue(id, out var s)) return s;
            throw new ArgumentException($"no servo {id} on bus {portName}");
        }

        /// <summary>A snapshot of the packets sent, oldest first (the newest MaxPackets are kept).</summary>
        public static List<Packet> Packets { get { lock (Sync) return packets.ToList(); } }

    }
}
