/*
 * Drives the studio's REST API end to end over HTTP. Each test builds a networked project with
 * StartApi, starts the studio, and can connect a board on a second free port. It then sends
 * requests through Send, Get and Put. It checks the JSON replies, status codes and reason phrases,
 * the studio state behind them (selected clip, player, part targets), and the serial lines the
 * board received. The server finishes requests on the frame thread, so Send keeps frames running
 * with Until rather than blocking. Marks taken from board.ReceivedSnapshot before an action limit
 * each check to the lines sent after it.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DeviceEmulator;
using JalveVio.Bottango;
using JalveVio.Bottango.Articulation;
using JalveVio.Core.Events;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The REST API server as the start runs it, called over HTTP on 127.0.0.1. Project: driver Head
/// (board stand-in), servos Jaw (pin 9) and Neck (pin 10), on/off event Lamp (on), media Song
/// (4000 ms, on hardware); clips Talk (Jaw, 2000 ms), Nod (Neck, 4000 ms), a second Nod and Show
/// (4000 ms: Lamp on at 0 and off at 1000 ms, Song from 2000 ms); control
/// scheme binding "jaw" to Jaw (after an unassigned binding) and "ghost" to a missing part.
/// </summary>
public class ApiTests : StudioTest
{
    /// <summary>
    /// One client is shared by every test instance; each request carries a full URL with that
    /// instance's own apiPort, so no base address is set.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// The API port and the driver port are drawn separately, so the server and the networked
    /// driver normally listen on different ports; one test deliberately passes apiPort as the
    /// driver port to make them clash.
    /// </summary>
    private readonly int apiPort = FreePort();
    private readonly int boardPort = FreePort();
    /// <summary>
    /// Set only when StartApi connects; tests started with connect false leave it null and never
    /// read it.
    /// </summary>
    private Board board;

    private static AnimationPlayer Player => AnimationManager.Instance.animationPlayer;

    private static EffectorPart Part(string name) => PartDepot.Instance.GetParts<EffectorPart>().First(p => p.Name == name);

    /// <summary>
    /// Casts the current driver target to a movement target, so it only works for servo-like parts;
    /// Jaw reads 0.5 at its 1500 start within 1000..2000.
    /// </summary>
    private static float Movement(string part) => ((MovementDriverTarget)Part(part).GetAnimatableDriver().GetCurrentTarget()).targetMovement;

    /// <summary>
    /// scheme false omits the control scheme, which is what makes a recording request fail with "No
    /// selected control scheme"; connect false skips the board; driverPort overrides where the
    /// networked driver listens.
    /// </summary>
    private void StartApi(bool scheme = true, bool connect = true, int? driverPort = null)
    {
        JObject project = NetworkedProject(driverPort ?? boardPort, new JObject { ["driverSignalPrecision"] = "Signal" });
        // The server listens on the port taken from the project defaults, so this must be set
        // before Start.
        project["defaults"]["apiPort"] = apiPort;
        JArray parts = (JArray)project["parts"];
        parts.Add(JObject.Parse("{type:'Motor',Name:'Neck',driver:'Head',hardwareType:'PinServo',pin:10,minSignal:1000,maxSignal:2000,maxSpeed:300,startSignal:1500}"));
        parts.Add(JObject.Parse("{type:'OnOffEventCaster',Name:'Lamp',driver:'Head',identifier:'lamp',startOn:true}"));
        project["media"] = JArray.Parse("[{name:'Song',identifier:'song',driver:'Head',lengthInMS:4000,playOnHardware:true}]");
        // At 15 fps, 30 frames is 2000 ms and 60 frames is 4000 ms; Lamp's frame 15 is 1000 ms and
        // Song's frame 30 is 2000 ms. The second Nod gives name lookups a duplicate to refuse.
        project["animations"] = JArray.Parse(@"[
            {name:'Talk',fps:15,durationInFrames:30,tracks:[{part:'Jaw',keyframes:[{frame:0,movement:0.5},{frame:15,movement:1},{frame:30,movement:0.5}]}]},
            {name:'Nod',fps:15,durationInFrames:60,tracks:[{part:'Neck',keyframes:[{frame:0,movement:0.2},{frame:60,movement:0.9}]}]},
            {name:'Nod',fps:15,durationInFrames:15,tracks:[]},
            {name:'Show',fps:15,durationInFrames:60,tracks:[{part:'Lamp',keyframes:[{frame:0,movement:1},{frame:15,movement:0}]},{media:'Song',frame:30}]}]");
        if (scheme)
        {
            // The null first provider checks that an unassigned binding is skipped when mapping
            // "jaw"; "ghost" maps to a part name that no part has.
            project["controlScheme"] = JObject.Parse("{name:'Live',controlMaps:[{part:'Jaw',inputProviders:[null,{inputIdentifier:'jaw'}]},{part:'Ghost',inputProviders:[{inputIdentifier:'ghost'}]}]}");
        }
        Start(project);
        if (connect)
        {
            board = Connect(boardPort);
            // Four effectors register on the board: Jaw, Neck, Lamp and Song. WaitFor with a zero
            // timeout checks once, and Until repeats it while frames run.
            Assert.True(Until(() => board.WaitFor(b => b.Effectors.Count == 4, 0)));
        }
    }

    /// <summary>
    /// Sends a request while frames run, as the server finishes each request on the frame thread.
    /// </summary>
    private HttpResponseMessage Send(string method, string path, string body = null)
    {
        HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{apiPort}{path}");
        if (body != null)
        {
            // The body is relaxed JSON (single quotes, unquoted keys) that the server must accept;
            // no media type is set.
            request.Content = new StringContent(body);
        }
        Task<HttpResponseMessage> sending = Http.SendAsync(request);
        // Blocking here would stall the frame thread that completes the request; once IsCompleted,
        // Result returns at once or throws if the send faulted.
        Assert.True(Until(() => sending.IsCompleted));
        return sending.Result;
    }

    private JObject Get(string path, string body = null)
    {
        HttpResponseMessage response = Send("GET", path, body);
        // The status is asserted before parsing, so an error reply fails here rather than as a
        // JSON parse error.
        Assert.Equal(200, (int)response.StatusCode);
        return JObject.Parse(response.Content.ReadAsStringAsync().Result);
    }

    private void Put(string path, string body, int status = 202, string reason = null)
    {
        HttpResponseMessage response = Send("PUT", path, body);
        Assert.Equal(status, (int)response.StatusCode);
        // With no reason given, the empty string is contained in any phrase, so only the status is
        // checked.
        Assert.Contains(reason ?? "", response.ReasonPhrase);
    }

    [Fact]
    public void GetsReportClipsSelectionAndEffectorsOnlyInAnimateMode()
    {
        StartApi();
        Assert.True((bool)Get("/CanAnimate/")["canAnimate"]);
        // Clips are listed in project order, duplicates included.
        Assert.Equal(new[] { "Talk", "Nod", "Nod", "Show" }, Get("/Animations/")["animations"].Values<string>());
        Assert.Equal("{\"selectedAnimationIndex\":0,\"selectedAnimationName\":\"Talk\"}", Get("/Animations/Selected/").ToString(Newtonsoft.Json.Formatting.None));

        BotMediaEffector song = MediaManager.Instance.GetAllMediaEffectors().Single();
        JObject state = Get("/PlaybackState/");
        // Talk lasts 30 frames at 15 fps, which gives the 2000 ms duration.
        Assert.Equal((0, "Talk", false, 0L, 2000L), ((int)state["selectedAnimationIndex"], (string)state["selectedAnimationName"], (bool)state["isPlaying"], (long)state["playbackTimeInMS"], (long)state["durationInMS"]));
        // A servo's identifier is its pin, and movement 0.5 maps to 1500 within 1000..2000; Lamp
        // starts on, so 1 and 1; idle media reports -1 for both values.
        Assert.Equal(new[] { "Jaw 9 0.5 1500", "Neck 10 0.5 1500", "Lamp lamp 1 1", "Song song -1 -1" },
            state["effectors"].Select(e => $"{e["name"]} {e["identifier"]} {e["movement"]} {e["signal"]}"));
        Assert.All(state["effectors"], e => Assert.Equal((true, true, "Head"), ((bool)e["live"], (bool)e["driverLive"], (string)e["driverName"])));
        Assert.Null(state["effectors"][3]["playingMedia"]);

        // A media target 1000 ms into the 4000 ms Song reads as movement 1000 / 4000 = 0.25 with
        // signal 1000.
        song.GetAnimatableDriver().SetCurrentTarget(new MediaDriverTarget(song.GetAnimatableDriver(), 1000));
        JToken media = Get("/PlaybackState/")["effectors"][3];
        Assert.Equal((true, 0.25, 1000L), ((bool)media["playingMedia"], (double)media["movement"], (long)media["signal"]));

        // In hardware mode CanAnimate still answers 200 with false, while selection and playback
        // state answer 422.
        EventsManager.Instance.SendEvent(new UIEvent_SetModeHardware());
        Assert.False((bool)Get("/CanAnimate/")["canAnimate"]);
        Assert.Equal(422, (int)Send("GET", "/Animations/Selected/").StatusCode);
        Assert.Equal(422, (int)Send("GET", "/PlaybackState/").StatusCode);
    }

    [Fact]
    public void PutPlaybackStateSelectsPlaysPausesRecordsAndSetsTime()
    {
        StartApi();
        // PUT answers 202 before the change is applied on a later frame, hence the Until.
        Put("/PlaybackState/", "{selectedAnimationIndex:1}");
        Assert.True(Until(() => AnimationManager.Instance.selectedAnimationClip == AnimationManager.Instance.animationClips[1]));

        Put("/PlaybackState/", "{selectedAnimationName:'Talk',playbackTimeInMS:500}");
        Assert.True(Until(() => AnimationManager.Instance.selectedAnimationClip.name == "Talk" && Player.GetCurrentPlaytime() == 500));
        // Talk goes from 0.5 at 0 ms to 1 at 1000 ms, so at 500 ms Jaw sits halfway at 0.75.
        Assert.Equal(0.75f, Movement("Jaw"), 2);

        int mark = board.ReceivedSnapshot().Length;
        Put("/PlaybackState/", "{isPlaying:true}");
        // "sC,9," is a curve for the servo on pin 9, which shows that playback reached the board.
        Assert.True(Until(() => Player.Playing && board.ReceivedSnapshot().Skip(mark).Any(line => line.StartsWith("sC,9,"))));
        Put("/PlaybackState/", "{isPlaying:false}");
        Assert.True(Until(() => !Player.Playing));

        Put("/PlaybackState/", "{isRecording:true,playbackTimeInMS:100}");
        // Recording starts from the 100 ms given in the same request, and its time must move past
        // it.
        Assert.True(Until(() => Player.Recording && Player.GetCurrentPlaytime() > 100));
        Put("/PlaybackState/", "{playbackTimeInMS:99999}");
        // A time beyond the clip is clamped to its 2000 ms end, and playback stops there.
        Assert.True(Until(() => !Player.Playing && Player.GetCurrentPlaytime() == 2000));
    }

    [Fact]
    public void AClipsOnOffSwitchesAndMediaPlayOnTheBoardAndExport()
    {
        StartApi();
        int mark = board.ReceivedSnapshot().Length;
        Put("/PlaybackState/", "{selectedAnimationName:'Show',isPlaying:true}");
        string[][] sent = null;
        // Keeps only on/off (sCO) and media (sCT) lines after the mark and waits until exactly
        // three have arrived; sent holds the last snapshot taken.
        Assert.True(Until(() => (sent = board.ReceivedSnapshot().Skip(mark).Select(line => line.Split(',')).Where(t => t[0] == "sCO" || t[0] == "sCT").ToArray()).Length == 3));
        // Field 1 is the identifier and field 3 the state; field 2, a time, is checked by the next
        // two asserts.
        Assert.Equal(new[] { "sCO lamp 1", "sCO lamp 0", "sCT song 0" }, sent.Select(t => $"{t[0]} {t[1]} {t[3]}"));
        // The gaps match the keyframes: Lamp off at 1000 ms and Song at 2000 ms after Lamp on,
        // within 5 ms.
        Assert.InRange(long.Parse(sent[1][2]) - long.Parse(sent[0][2]), 995, 1005);
        Assert.InRange(long.Parse(sent[2][2]) - long.Parse(sent[0][2]), 1995, 2005);

        Assert.True(Until(() => Player.GetCurrentPlaytime() > 2100));
        JToken media = Get("/PlaybackState/")["effectors"][3];
        Assert.True((bool)media["playingMedia"] && (double)media["movement"] > 0 && (double)media["movement"] < 1);

        // The reply holds the export as a JSON string under "animation commands", which is parsed
        // again and keyed by driver name.
        JObject head = (JObject)JObject.Parse((string)Get("/AnimationCommands/", "{animationNames:['Show']}")["animation commands"])["Head"];
        // Export uses clip-relative times: 0 and 1000 ms for Lamp, 2000 ms for Song.
        Assert.Equal("sCO,lamp,0,1\nsCO,lamp,1000,0\nsCT,song,2000,0\n", (string)head["animations"][0]["commands"]);
    }

    [Theory]
    [InlineData(null, 400, "Missing request data", true)]
    [InlineData("{selectedAnimationIndex:'x'}", 422, "index not given as an int", true)]
    [InlineData("{selectedAnimationName:[1]}", 422, "name not given as a string", true)]
    [InlineData("{isPlaying:'maybe'}", 422, "isPlaying", true)]
    [InlineData("{isRecording:{}}", 422, "isRecording", true)]
    [InlineData("{playbackTimeInMS:'soon'}", 422, "playbackTimeInMS", true)]
    [InlineData("{other:1}", 422, "no relevant data", true)]
    [InlineData("{selectedAnimationIndex:4}", 422, "Invalid animation index", true)]
    [InlineData("{selectedAnimationIndex:-1}", 422, "Invalid animation index", true)]
    [InlineData("{selectedAnimationName:'Nod'}", 422, "More than one animation", true)]
    [InlineData("{selectedAnimationName:'Zip'}", 422, "No matching animation", true)]
    [InlineData("{isRecording:true}", 422, "No selected control scheme", false)]
    public void PutPlaybackStateRefusesBadRequests(string body, int status, string reason, bool scheme)
    {
        StartApi(scheme, false);
        Put("/PlaybackState/", body, status, reason);
        // A few frames give any wrongly applied change time to show before checking that nothing
        // moved.
        Frames(3);
        Assert.Equal(("Talk", false, 0L), (AnimationManager.Instance.selectedAnimationClip.name, Player.Playing, Player.GetCurrentPlaytime()));
    }

    /// <summary>
    /// With indexes given, names are ignored (Zip is no error) and repeated indexes export once.
    /// Given a starting index 0, Talk comes first. Repeated identifiers narrow setup to one pin,
    /// and "head" is accepted for driver Head.
    /// </summary>
    [Theory]
    [InlineData(null, "Talk,Nod,Nod,Show", 0, "9,10,lamp,song")]
    [InlineData("{animationIdexes:[1,0,1],animationNames:['Zip']}", "Nod,Talk", 0, "10,9")]
    [InlineData("{animationNames:['Talk']}", "Talk", 0, "9")]
    [InlineData("{animationIdexes:[1,0],startingAnimationIndex:0}", "Talk,Nod", 0, "9,10")]
    [InlineData("{animationIdexes:[0,1],effectorIdentifiers:[{Name:'head',Identifiers:['10','10']}]}", "Talk,Nod", 0, "10")]
    public void ExportGivesTheCommandsOfTheSelection(string body, string clips, int starting, string setupPins)
    {
        StartApi(connect: false);
        HttpResponseMessage response = Send("GET", "/AnimationCommands/", body);
        JObject head = (JObject)JObject.Parse((string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["animation commands"])["Head"];
        Assert.Equal(clips, string.Join(",", head["animations"].Select(a => (string)a["name"])));
        Assert.Equal(starting, (int)head["startingAnimation"]);
        Assert.Equal(setupPins, Pins((string)head["setup"]));
        string commandPins = Pins(string.Concat(head["animations"].Select(a => (string)a["commands"])));
        // Every identifier in the setup appears among the commands and none beyond them.
        Assert.Equal(setupPins.Split(',').OrderBy(pin => pin), commandPins.Split(',').Distinct().OrderBy(pin => pin));
    }

    private static string Pins(string commands)
    {
        // Each command line has the effector's identifier in its second field.
        return string.Join(",", commands.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(',')[1]));
    }

    [Theory]
    [InlineData("{animationIdexes:'x'}", "Animation indexes not given")]
    [InlineData("{animationIdexes:[]}", "No animations selected to export")]
    [InlineData("{animationIdexes:[0,7]}", "Selected animation index out of range")]
    [InlineData("{animationNames:5}", "Animation names not given")]
    [InlineData("{animationNames:['Talk','Zip']}", "No matching animation for a given name")]
    [InlineData("{animationNames:['Nod']}", "More than one animation has a selected name")]
    [InlineData("{startingAnimationIndex:'a'}", "Starting Animation index not given")]
    [InlineData("{startingAnimationIndex:9}", "Starting animation index out of range")]
    [InlineData("{animationIdexes:[0],startingAnimationIndex:1}", "Starting animation index not in the list")]
    [InlineData("{startingAnimationName:'Zip'}", "No matching animation for a starting animation name")]
    [InlineData("{startingAnimationName:'Nod'}", "More than one animation has the selected starting animation name")]
    [InlineData("{animationIdexes:[1],startingAnimationName:'Talk'}", "Starting animation name not in the list")]
    [InlineData("{effectorIdentifiers:'bad'}", "Effector identifiers not given in correct format")]
    [InlineData("{effectorIdentifiers:[{Name:'Tail',Identifiers:['9']}]}", "Unable to locate driver")]
    [InlineData("{effectorIdentifiers:[{Name:'Head',Identifiers:['9','lamp2']}]}", "Unable to locate effector")]
    public void ExportRefusesBadSelections(string body, string reason)
    {
        StartApi(connect: false);
        HttpResponseMessage response = Send("GET", "/AnimationCommands/", body);
        Assert.Equal(422, (int)response.StatusCode);
        // Only the start of the phrase is fixed, so more detail may follow it.
        Assert.StartsWith(reason, response.ReasonPhrase);
    }

    [Fact]
    public void ControlInputMovesTheBoundPartLiveAndIsRecorded()
    {
        StartApi();
        int mark = board.ReceivedSnapshot().Length;
        Put("/ControlInput/", "{identifier:'jaw',value:0.8}");
        // Input 0.8 maps to 1000 + 0.8 × 1000 = 1800 on Jaw's 1000..2000 range.
        Assert.True(Until(() => JawSentTo(mark, "1800")));
        Assert.Equal(0.8f, Movement("Jaw"));

        Put("/ControlInput/", "{identifier:'ghost',value:0.1}");
        // Both are accepted with the default 202, yet move nothing: "ghost" binds to no part and
        // "nobody" to no binding.
        Put("/ControlInput/", "{identifier:'nobody',value:0.1}");
        Frames(3);
        Assert.Equal(0.8f, Movement("Jaw"));

        BotAnimationClip nod = AnimationManager.Instance.animationClips[1];
        Put("/PlaybackState/", "{selectedAnimationIndex:1,isRecording:true}");
        // Waits until recording has run past 300 ms, so the input lands inside the clip.
        Assert.True(Until(() => Player.Recording && Player.GetCurrentPlaytime() > 300));
        mark = board.ReceivedSnapshot().Length;
        Put("/ControlInput/", "{identifier:'jaw',value:0.3}");
        // 0.3 maps to 1300.
        Assert.True(Until(() => Movement("Jaw") == 0.3f && JawSentTo(mark, "1300")));
        Put("/PlaybackState/", "{isRecording:false}");
        Assert.True(Until(() => !Player.Recording));
        DimensionalAnimationTrack keyed = nod.GetValidTracks().OfType<DimensionalAnimationTrack>().Single(t => t.part == "Jaw");
        // Nod had no Jaw track, so the live input while recording added one with a single keyframe
        // at 0.3.
        Assert.Equal(0.3f, keyed.keyframes.Single().movement);
    }

    /// <summary>
    /// Whether Jaw was sent at once to the signal since the mark: an instant curve, or a curve of no
    /// length when the send came too late to count as now.
    /// </summary>
    private bool JawSentTo(int mark, string signal)
    {
        // An instant sCI carries the signal in field 2; a curve sC counts only with duration field
        // 3 at "0" and end signal field 7.
        return board.ReceivedSnapshot().Skip(mark).Select(line => line.Split(','))
            .Any(t => t[1] == "9" && ((t[0] == "sCI" && t[2] == signal) || (t[0] == "sC" && t[3] == "0" && t[7] == signal)));
    }

    [Theory]
    [InlineData(null, 400, "Missing request data")]
    [InlineData("{identifier:'jaw',value:1.5}", 422, "outside of 0.0f to 1.0f")]
    [InlineData("{identifier:'jaw',value:-0.1}", 422, "outside of 0.0f to 1.0f")]
    [InlineData("{identifier:'jaw',value:'lots'}", 422, "not given as a parsable float")]
    [InlineData("{identifier:'jaw'}", 422, "no input value")]
    [InlineData("{identifier:null,value:0.2}", 422, "no identifier")]
    [InlineData("{identifier:[1],value:0.2}", 422, "not given as a string")]
    public void ControlInputRefusesBadValues(string body, int status, string reason)
    {
        StartApi(connect: false);
        Put("/ControlInput/", body, status, reason);
        Frames(3);
        // Jaw keeps its 0.5 start, so a refused input never reached the part.
        Assert.Equal(0.5f, Movement("Jaw"));
    }

    [Fact]
    public void StopTakesTheHardwareOffLive()
    {
        StartApi();
        int mark = board.ReceivedSnapshot().Length;
        // Stop takes no body, and is accepted with the default 202.
        Put("/Stop/", null);
        Assert.True(Until(() => !SerialCommsManager.Instance.live && board.IsClosed));
        Assert.Contains(board.ReceivedSnapshot().Skip(mark), line => line.StartsWith("STOP,"));
        // The API still answers after the stop, and it reports every effector and its driver as
        // offline.
        Assert.All(Get("/PlaybackState/")["effectors"], e => Assert.False((bool)e["live"] || (bool)e["driverLive"]));
    }

    [Theory]
    [InlineData("GET", "/Nothing/", 404, "Unknown endpoint: /Nothing/")]
    [InlineData("PUT", "/Nothing/", 404, "Unknown endpoint: /Nothing/")]
    [InlineData("PUT", "/Animations/", 405, "Method PUT not allowed for endpoint /Animations/")]
    [InlineData("GET", "/Stop/", 405, "Method GET not allowed for endpoint /Stop/")]
    [InlineData("DELETE", "/Stop/", 405, "Method DELETE not supported")]
    public void UnknownPathsAnswer404AndWrongMethods405(string method, string path, int status, string reason)
    {
        StartApi(connect: false);
        // GET is sent without a body; the other methods carry an empty object so only the path or
        // method is at fault.
        HttpResponseMessage response = Send(method, path, method == "GET" ? null : "{}");
        Assert.Equal((status, reason), ((int)response.StatusCode, response.ReasonPhrase));
        // The server keeps serving after answering an error.
        Assert.True((bool)Get("/CanAnimate/")["canAnimate"]);
    }

    [Fact]
    public void TheServerRefusesAPortANetworkedDriverHolds()
    {
        // The driver already holds apiPort when the server tries to start, so the server refuses
        // it; no live-changed event is sent.
        StartApi(connect: false, driverPort: apiPort);
        Assert.False(APIManager.Instance.ServerLive);
        Assert.Equal("Unable to start API Server", EventsManager.Instance.GetLastSentEvent<UIEvent_ShowGenericModal>().genericModalData.titleText);
        Assert.Null(EventsManager.Instance.GetLastSentEvent<UIEvent_APIServerLiveChanged>());
    }

    [Fact]
    public void TheStudioRunsOnWithoutTheServerWhenAnotherProgramHoldsThePort()
    {
        // A listener on all addresses holds the API port; the studio start must still finish and
        // the board connect, and the finally block releases the port even if StartApi throws.
        System.Net.Sockets.TcpListener other = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, apiPort);
        other.Start();
        try
        {
            StartApi();
        }
        finally
        {
            other.Stop();
        }
        Assert.False(APIManager.Instance.ServerLive);
        Assert.Equal("Server Start Failed", EventsManager.Instance.GetLastSentEvent<UIEvent_ShowGenericModal>().genericModalData.titleText);
        Assert.Contains(LogManager.Instance.logMessages, m => m.message.StartsWith("ERROR: Server start failed"));
    }

    [Fact]
    public void TheServerStopsWhenAFileIsOpened()
    {
        StartApi(connect: false);
        Assert.True(APIManager.Instance.ServerLive && EventsManager.Instance.GetLastSentEvent<UIEvent_APIServerLiveChanged>().isLive);
        Get("/CanAnimate/");
        // Each answered request raises a request-received event, which is sent on a frame, hence
        // the Until.
        Assert.True(Until(() => EventsManager.Instance.GetLastSentEvent<UIEvent_APIRequestRecieved>() != null));

        EventsManager.Instance.SendEvent(new UIEvent_ClearForFileOpening());
        // Clearing for a file open stops the server at once, with no frames in between.
        Assert.False(APIManager.Instance.ServerLive || EventsManager.Instance.GetLastSentEvent<UIEvent_APIServerLiveChanged>().isLive);
        Task<HttpResponseMessage> refused = Http.GetAsync($"http://127.0.0.1:{apiPort}/CanAnimate/");
        Assert.True(Until(() => refused.IsCompleted));
        // With nothing listening on the port, the request faults instead of returning a status.
        Assert.True(refused.IsFaulted);
    }
}
