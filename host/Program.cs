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
            e.Cancel = true;
            stop.Cancel();
        };

        StudioStart.Start(args.Length > 0 ? args[0] : null);
        EngineLoop.Run(stop.Token);
        EngineLoop.Reset();
        Console.WriteLine("Studio stopped.");
    }
}
