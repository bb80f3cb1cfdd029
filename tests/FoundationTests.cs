/*
 * These tests cover engine-level services apart from device traffic: starting from a project file,
 * cross-thread log delivery and its freeze, how HardwareLogCell draws each kind of log line, the
 * environment singleton, asset-bundle checkout counting, TextMirror, and coroutines that jump
 * between threads. Frames and EngineLoop.Tick advance the engine.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using System.IO;
using System.Threading;
using CielaSpike;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using TMPro;
using UnityEngine;
using Xunit;

public class FoundationTests : EngineTest
{
    /// <summary>
    /// Holder has no members; each instance counts as a separate holder of a bundle.
    /// </summary>
    private class Holder : IAssetBundleCheckOut { }

    /// <summary>
    /// Runner exists only to host coroutines.
    /// </summary>
    private class Runner : MonoBehaviour { }

    [Fact]
    public void StartCastsAppStartLoadsDefaultsAndLogs()
    {
        string project = Path.GetTempFileName();
        // The asserts below check that the BoltKey makes this a Bolt project and sets the bundle
        // path.
        File.WriteAllText(project, "{\"defaults\":{\"apiPort\":48123,\"liveOnLaunch\":true,\"BoltKey\":\"Maxwell\"}}");
        int started = 0;
        Action<Event_AppStartArguments> listener = args => started++;
        // The event is static, so the listener is removed in finally to keep it out of later
        // tests.
        Event_AppStart.onEvent_AppStart += listener;
        try
        {
            StudioStart.Start(project);
        }
        finally
        {
            Event_AppStart.onEvent_AppStart -= listener;
            File.Delete(project);
        }
        // The event count, defaults and log are checked after one frame.
        Frames(1);

        Assert.Equal(1, started);
        Assert.Equal(48123, ProjectDefaults.Instance.defaults.apiPort);
        Assert.True(ProjectDefaults.Instance.BoltProject);
        Assert.Equal("BoltProjectAssets/bird", StreamingAssetManager.Instance.GetBoltProjectAssetBundlePath());
        Assert.Contains(LogManager.Instance.logMessages, m => m.message.StartsWith("Studio started"));
    }

    [Fact]
    public void LogLinesReachListenersOnTheNextFrameUnlessFrozen()
    {
        StudioStart.Start(null);
        Frames(1);
        List<LogMessage> heard = new List<LogMessage>();
        // LogListener registers itself with the events manager in Awake.
        var listener = new GameObject("log view").AddComponent<LogListener>();
        listener.onLog = heard.Add;

        // While frozen, new lines are held back from logMessages.
        LogManager.Instance.FreezeForFileOutput(true);
        // The line is logged from a worker thread, and the sleep gives that thread time to run.
        new Thread(() => BotTangoSerial.Utils.Log("ERR from a worker")).Start();
        Thread.Sleep(100);
        Frames(1);
        Assert.DoesNotContain(LogManager.Instance.logMessages, m => m.message == "ERR from a worker");

        // After unfreezing, one frame delivers the line to logMessages and to responders. Its
        // "ERR" prefix makes it an Error.
        LogManager.Instance.FreezeForFileOutput(false);
        Frames(1);
        Assert.Contains(heard, m => m.message == "ERR from a worker" && m.messageType == LogMessage.MessageType.Error);
        Assert.Contains(LogManager.Instance.logMessages, m => m.message == "ERR from a worker");
    }

    private class LogListener : MonoBehaviour, IEventResponder
    {
        public Action<LogMessage> onLog;
        private void Awake() => EventsManager.Instance.RegisterResponder(this);
        public void HandleEvent(BaseEvent baseEvent)
        {
            if (baseEvent is UIEvent_LogUpdated updated) onLog(updated.newMessage);
        }
    }

    /// <summary>
    /// The "&lt;&lt;" and "&gt;&gt;" markers choose the in and out icons, and the marker is
    /// replaced by the indent. For an ERR line, everything from "trace:" onwards is dropped. A
    /// "&gt;&gt;" that has no leading spaces counts as a plain log line.
    /// </summary>
    [Theory]
    [InlineData("<<  (t1) d \"OK\"", "inImage", "        (t1) d \"OK\"")]
    [InlineData("  >> (t1) d \"sC\"", "outImage", "       (t1) d \"sC\"")]
    [InlineData("ERR boom trace: at x", "errImage", "      ERR boom ")]
    [InlineData("WARN careful", "warnImage", "      WARN careful")]
    [InlineData(">> plain", "logImage", "      >> plain")]
    public void LogCellDrawsEachKind(string line, string image, string shown)
    {
        HardwareLogCell cell = Make<HardwareLogCell>();
        TextMeshProUGUI text = Make<TextMeshProUGUI>();
        // Wire fills the cell's private fields by name, as the reflection below reads them back.
        Wire(cell, "text", text);
        var images = new[] { "errImage", "logImage", "inImage", "outImage", "warnImage" };
        foreach (string name in images)
        {
            GameObject icon = new GameObject(name);
            // Every icon starts hidden, so any icon found active was switched on by Configure.
            icon.SetActive(false);
            Wire(cell, name, icon);
        }
        Wire(cell, "errColor", new Color(1f, 0f, 0f));

        cell.Configure(new LogMessage(line));

        Assert.Equal(shown, text.text);
        foreach (string name in images)
        {
            GameObject icon = (GameObject)typeof(HardwareLogCell).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(cell);
            // Exactly one icon, the one for this kind of line, ends up active.
            Assert.Equal(name == image, icon.activeSelf);
        }
        // Only error lines take errColor.
        if (image == "errImage") Assert.Equal(new Color(1f, 0f, 0f), text.color);
    }

    [Fact]
    public void EnvironmentReportsTheStudioScene()
    {
        Make<StudioEnvironment>();
        Assert.Equal(StudioEnvironment.Envinronment.Studio, StudioEnvironment.Instance.CurrentEnvinronment);
    }

    [Fact]
    public void SharedBundleIsReleasedWithTheLastCheckout()
    {
        StudioStart.Start(null);
        string shared = Path.Combine(Application.streamingAssetsPath, "BoltProjectAssets/sharedbolt");
        var first = new Holder();
        var second = new Holder();
        StreamingAssetManager assets = StreamingAssetManager.Instance;

        // Two holders share one loaded bundle, and the same holder checking out twice still counts
        // as one load.
        AssetBundle louie = assets.CheckoutAssetBundle("BoltProjectAssets/louie", first);
        Assert.NotNull(louie);
        Assert.Same(louie, assets.CheckoutAssetBundle("BoltProjectAssets/louie", second));
        Assert.Same(louie, assets.CheckoutAssetBundle("BoltProjectAssets/louie", second));
        Assert.Equal(1, assets.loadedBundlesCount);

        assets.RemoveAssetBundleCheckout(louie, first);
        Assert.Equal(1, assets.loadedBundlesCount);
        // "second" still holds louie, so the shared bundle stays loaded and Unity refuses to load
        // it again.
        Assert.Null(AssetBundle.LoadFromFile(shared));

        // Removing the last holder, by path, unloads louie and the shared bundle, even though
        // "second" checked out twice. The shared bundle then loads again and is unloaded so it
        // doesn't stay loaded.
        assets.RemoveAssetBundleCheckout("BoltProjectAssets/louie", second);
        Assert.Equal(0, assets.loadedBundlesCount);
        AssetBundle reloaded = AssetBundle.LoadFromFile(shared);
        Assert.NotNull(reloaded);
        reloaded.Unload(true);
    }

    [Fact]
    public void TextMirrorCopiesOnAFrame()
    {
        TextMirror mirror = Make<TextMirror>();
        mirror.source = Make<TextMeshProUGUI>();
        mirror.target = Make<TextMeshProUGUI>();
        mirror.source.text = "Connected";
        Assert.NotEqual("Connected", mirror.target.text);
        // The copy happens on a frame, not when the source text is set.
        Frames(1);
        Assert.Equal("Connected", mirror.target.text);
    }

    [Fact]
    public void CoroutinesWaitAndThreadRoutinesJumpToTheFrameThreadAndBack()
    {
        Runner runner = Make<Runner>();
        bool waited = false;
        // Wait sets the flag after 0.2 s of engine time.
        runner.StartCoroutine(Wait(() => waited = true));
        int frameThread = Thread.CurrentThread.ManagedThreadId;
        int[] threads = new int[3];
        // StartCoroutineAsync begins Jumps off the frame thread.
        runner.StartCoroutineAsync(Jumps(threads), out Task task);

        DateTime until = DateTime.Now.AddSeconds(5);
        // Each pass ticks the engine by 0.05 s, so Wait needs about four passes; the loop gives up
        // after 5 s of wall time.
        while ((task.State != TaskState.Done || !waited) && DateTime.Now < until)
        {
            EngineLoop.Tick(0.05f);
            Thread.Sleep(5);
        }

        Assert.True(waited);
        Assert.Equal(TaskState.Done, task.State);
        Assert.NotEqual(frameThread, threads[0]);
        Assert.Equal(frameThread, threads[1]);
        Assert.NotEqual(frameThread, threads[2]);
    }

    private static IEnumerator Wait(Action done)
    {
        yield return new WaitForSeconds(0.2f);
        done();
    }

    /// <summary>
    /// Jumps records the thread at each stage: a worker first, then the frame thread after
    /// JumpToUnity, then a worker again after JumpBack.
    /// </summary>
    private static IEnumerator Jumps(int[] threads)
    {
        threads[0] = Thread.CurrentThread.ManagedThreadId;
        yield return Ninja.JumpToUnity;
        threads[1] = Thread.CurrentThread.ManagedThreadId;
        yield return Ninja.JumpBack;
        threads[2] = Thread.CurrentThread.ManagedThreadId;
    }
}
