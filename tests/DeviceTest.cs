using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DeviceEmulator;
using UnityEngine;

/// <summary>
/// Starts the studio on a project with one networked driver ("Head") on a fresh port and connects
/// the device stand-in to it. Servos: Jaw on pin 9, Neck on 10, Eye on 11 and Lid on 12 (Lid
/// follows Eye at half influence). Clips at 15 fps: "Wave" (4000 ms; Jaw keyed 0.5, 1, 0, 0.5 at
/// frames 0, 15, 30, 60; Neck 0.2, 0.8, 0.2 at 0, 30, 60) and "Nod" (2000 ms; Neck 0.5 to 0.9).
/// </summary>
public abstract class DeviceTest : StudioTest
{
    protected Board board;

    private const string Project = @"{'defaults':{'apiPort':0,'liveOnLaunch':LIVE},
 'drivers':[{'Name':'Head','LiveOnLaunch':true,'communicationType':'NetworkedSockets',
   'communicationTypeMetaData':{'networkPort':PORT,'sharedSerialAPIMetadata':{'driverSignalPrecision':'Signal'}}}],
 'parts':[SERVO('Jaw',9,1500),SERVO('Neck',10,1500),SERVO('Eye',11,1000),SERVO('Lid',12,1000)],
 'animations':[{'name':'Wave','fps':15,'durationInFrames':60,'tracks':[
     {'part':'Jaw','keyframes':[{'frame':0,'movement':0.5},{'frame':15,'movement':1.0},{'frame':30,'movement':0.0},{'frame':60,'movement':0.5}]},
     {'part':'Neck','keyframes':[{'frame':0,'movement':0.2},{'frame':30,'movement':0.8},{'frame':60,'movement':0.2}]}]},
   {'name':'Nod','fps':15,'durationInFrames':30,'tracks':[{'part':'Neck','keyframes':[{'frame':0,'movement':0.5},{'frame':30,'movement':0.9}]}]}]}";

    /// <summary>
    /// Starts the studio and, when live, connects the board and waits for the four servos.
    /// </summary>
    protected void StartStudio(bool live = true)
    {
        int port = FreePort();
        string json = Project.Replace("LIVE", live ? "true" : "false").Replace("PORT", port.ToString()).Replace('\'', '"');
        json = System.Text.RegularExpressions.Regex.Replace(json, @"SERVO\(""(\w+)"",(\d+),(\d+)\)", m =>
            "{\"type\":\"Motor\",\"Name\":\"" + m.Groups[1] + "\",\"driver\":\"Head\",\"hardwareType\":\"PinServo\",\"pin\":" + m.Groups[2] +
            ",\"minSignal\":1000,\"maxSignal\":2000,\"maxSpeed\":300,\"startSignal\":" + m.Groups[3] +
            (m.Groups[1].Value == "Lid" ? ",\"leader\":\"Eye\",\"leaderInfluence\":0.5" : "") + "}");
        string path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        try
        {
            StudioStart.Start(path);
        }
        finally
        {
            File.Delete(path);
        }
        if (live)
        {
            board = new Board();
            board.ConnectTcp("127.0.0.1", port);
            Require(Until(b => b.Effectors.Count == 4), "servos registered");
        }
    }

    public override void Dispose()
    {
        board?.Close();
        base.Dispose();
    }

    private static void Require(bool condition, string what)
    {
        if (!condition) throw new TimeoutException("timed out waiting: " + what);
    }

    /// <summary>
    /// Runs frames until the condition holds on the board (checked under its lock).
    /// </summary>
    protected bool Until(Func<Board, bool> condition, int timeoutMs = 5000)
    {
        return Until(() => board.WaitFor(condition, 0), timeoutMs);
    }

    protected static void RunFor(int ms)
    {
        Until(() => false, ms);
    }

    /// <summary>
    /// The tokens of each set-curve line (and instant-curve line when asked) for the pin received
    /// since the mark (a count of lines).
    /// </summary>
    protected List<string[]> CurvesSince(int mark, int pin, bool withInstant = false)
    {
        return board.ReceivedSnapshot().Skip(mark).Select(line => line.Split(','))
            .Where(t => (t[0] == "sC" || (withInstant && t[0] == "sCI")) && t[1] == pin.ToString()).ToList();
    }

    protected int Mark() => board.ReceivedSnapshot().Length;

    protected bool StopSince(int mark) => board.ReceivedSnapshot().Skip(mark).Any(line => line.StartsWith("STOP,"));
}
