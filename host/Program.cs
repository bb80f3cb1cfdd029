/*
 * Runs the studio from the command line. The first argument not starting with "--" is the project
 * to open; with none, Array.Find gives null and an empty project starts. The engine loop then runs
 * until Ctrl+C cancels the token.
 */
using System;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        using CancellationTokenSource stop = new CancellationTokenSource();
        Console.CancelKeyPress += (sender, e) =>
        {
            // This stops Ctrl+C from ending the process, so the loop can return and be reset
            // first.
            e.Cancel = true;
            stop.Cancel();
        };

        // --just-log runs every driver without a device: its commands are only logged.
        if (Array.IndexOf(args, "--just-log") >= 0)
        {
            BotTangoSerial.Config.SerialMode = BotTangoSerial.SerialMode.JustLogging;
        }
        string projectPath = Array.Find(args, arg => !arg.StartsWith("--"));

        StudioStart.Start(projectPath);
        EngineLoop.Run(stop.Token);
        EngineLoop.Reset();
        Console.WriteLine("Studio stopped.");
    }
}
