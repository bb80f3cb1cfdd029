// Stand-in for the game engine's Time, Application, Debug and SerializeField (outside code, not rebuilt): plain, console only.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    /// <summary>Game time advanced by EngineLoop.Tick; realtimeSinceStartup is a real stopwatch.</summary>
    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static volatile float s_Time, s_DeltaTime;
        private static volatile int s_FrameCount;

        public static float time { get => s_Time; internal set => s_Time = value; }
        public static float deltaTime { get => s_DeltaTime; internal set => s_DeltaTime = value; }
        public static int frameCount { get => s_FrameCount; internal set => s_FrameCount = value; }
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;

        internal static void Reset()
        {
            s_Time = 0f;
            s_DeltaTime = 0f;
            s_FrameCount = 0;
            s_Clock.Restart();
        }
    }

    public static class Application
    {
        /// <summary>Where the program's data files live; settable (tests and the start may point it elsewhere).</summary>
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
    }

    /// <summary>The engine log, written to the console.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Out.WriteLine("WARN: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("ERR: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("ERR: " + exception);
    }

    /// <summary>Marks a private field as set up by the scene (the engine serializes it and copies it on Instantiate).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
