using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BotTangoSerial;
using DeviceEmulator;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Starts the studio on a project file made for the test, and drives frames while waiting.
/// </summary>
public abstract class StudioTest : EngineTest
{
    private readonly List<Board> boards = new List<Board>();
    private readonly List<Process> processes = new List<Process>();

    protected static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A networked driver named Head on the given port, with a pin servo "Jaw" on pin 9.
    /// </summary>
    protected static JObject NetworkedProject(int port, JObject shared = null)
    {
        JObject comms = new JObject { ["networkPort"] = port };
        if (shared != null)
        {
            comms["sharedSerialAPIMetadata"] = shared;
        }
        return new JObject
        {
            ["defaults"] = new JObject { ["liveOnLaunch"] = true },
            ["drivers"] = new JArray { new JObject { ["Name"] = "Head", ["LiveOnLaunch"] = true, ["communicationType"] = "NetworkedSockets", ["communicationTypeMetaData"] = comms } },
            ["parts"] = new JArray { new JObject { ["type"] = "Motor", ["Name"] = "Jaw", ["driver"] = "Head", ["hardwareType"] = "PinServo", ["pin"] = 9, ["minSignal"] = 1000, ["maxSignal"] = 2000, ["maxSpeed"] = 300, ["startSignal"] = 1500 } }
        };
    }

    protected static void Start(JObject project)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, project.ToString());
        StudioStart.Start(path);
        File.Delete(path);
    }

    protected Board Connect(int port)
    {
        Board board = new Board();
        boards.Add(board);
        board.ConnectTcp("127.0.0.1", port);
        return board;
    }

    protected Board OpenBoard(string path)
    {
        Board board = new Board();
        boards.Add(board);
        // socat makes its links a moment before the terminals can be opened through them.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                board.OpenSerial(path);
                return board;
            }
            catch (IOException) when (attempt < 20)
            {
                Thread.Sleep(50);
            }
        }
    }

    protected static SerialController Driver(string name = "Head")
    {
        return SerialCommsManager.Instance.GetControllerForControllerName(name, true);
    }

    protected static SerialControllerStatus StatusOf(SerialController controller)
    {
        return SerialCommsManager.Instance.controllerMetaData[controller].Status;
    }

    /// <summary>
    /// Runs frames until the condition holds; false when it did not within the time.
    /// </summary>
    protected static bool Until(Func<bool> condition, int timeoutMs = 8000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
            {
                return false;
            }
            EngineLoop.Tick();
            Thread.Sleep(10);
        }
        EngineLoop.Tick();
        return true;
    }

    protected static bool Got(Board board, Func<string, bool> line)
    {
        return board.ReceivedSnapshot().Any(line);
    }

    /// <summary>
    /// A linked pair of pseudo terminals under /dev, as a USB serial board and its port.
    /// </summary>
    protected void PtyPair(string boardEnd, string studioEnd)
    {
        Process socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={boardEnd} pty,raw,echo=0,link={studioEnd}") { RedirectStandardError = true });
        processes.Add(socat);
        Until(() => File.Exists(boardEnd) && File.Exists(studioEnd), 5000);
    }

    public override void Dispose()
    {
        base.Dispose();
        foreach (Board board in boards)
        {
            board.Close();
        }
        foreach (Process process in processes)
        {
            process.Kill();
            process.WaitForExit();
        }
        Thread.Sleep(100);
    }
}
