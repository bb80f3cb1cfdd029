/*
 * These tests run HardwareArduinoLoader uploads, collecting each reported state and progress value
 * in order. Covered cases are USB boards on a pseudo-terminal pair, an upload that stalls past its
 * timeout, an over-the-air image sent to the networked board followed by its reconnect and time
 * sync, and missing image files. Tests that point Application.streamingAssetsPath at a temporary
 * folder restore it in finally, so later tests see the real assets.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ArduinoUploader;
using BotTangoSerial;
using DeviceEmulator;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class FirmwareUploadTests : DeviceTest
{
    private readonly List<State> states = new List<State>();
    private readonly List<double> progress = new List<double>();

    /// <summary>
    /// states.Add and progress.Add are passed as the loader's callbacks.
    /// </summary>
    private void Upload(SerialController driver, string port, HardwareArduinoLoader.BoardModel model, bool includePCA = false)
    {
        Make<HardwareArduinoLoader>().Upload(driver, port, model, includePCA, states.Add, progress.Add);
    }

    private static bool Logged(string text) => LogManager.Instance.logMessages.Any(line => line.message.Contains(text));

    [Theory]
    [InlineData(HardwareArduinoLoader.BoardModel.UnoNano, false)]
    [InlineData(HardwareArduinoLoader.BoardModel.UnoNano, true)]
    [InlineData(HardwareArduinoLoader.BoardModel.Mega, false)]
    [InlineData(HardwareArduinoLoader.BoardModel.Mega, true)]
    public void UnoAndMegaImagesGoToTheDriversPortWithTheDriverOffLine(HardwareArduinoLoader.BoardModel model, bool includePCA)
    {
        // The board opens one end of the pair; the driver finds the other end through its
        // SearchQuery.
        PtyPair("/dev/ttyEMUfwBoard", "/dev/ttyEMUfwStudio");
        Board usb = OpenBoard("/dev/ttyEMUfwBoard");
        Start(UsbSerialTests.UsbProject(new JObject { ["SearchQuery"] = "EMUfwStudio" }));
        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.Connected));

        Upload(Driver(), "/dev/ttyEMUfwStudio", model, includePCA);
        // Straight after Upload returns, the driver reports Uploading and is no longer started.
        Assert.Equal((SerialControllerStatus.Uploading, false), (StatusOf(Driver()), Driver().IsStarted));

        Assert.True(Until(() => states.Contains(State.Succeeded)));
        Assert.Equal(new[] { State.Uploading, State.Succeeded }, states);
        // Progress is reported from 0 up to 1.
        Assert.Equal((0.0, 1.0), (progress.First(), progress.Last()));
        // The driver's STOP reached the board whole: the image was not written while it held the port.
        Assert.True(Got(usb, line => line.StartsWith("STOP")));
    }

    [Fact]
    public void AnUploadThatStallsOverFiveSecondsTimesOut()
    {
        StartStudio(live: false);
        string assets = Application.streamingAssetsPath;
        // With an empty assets folder, the loader reads its image from here.
        Application.streamingAssetsPath = Directory.CreateTempSubdirectory().FullName;
        string image = Path.Combine(Application.streamingAssetsPath, "BottangoArduinoDriverUno.ino.hex");
        // A pipe nobody writes to: reading the image blocks, as a board that never answers would.
        Process.Start("mkfifo", image).WaitForExit();
        try
        {
            Stopwatch watch = Stopwatch.StartNew();
            Upload(Driver(), "/dev/ttyEMUnone", HardwareArduinoLoader.BoardModel.UnoNano);

            // The wait is allowed 8000 ms, longer than the loader's 5000 ms timeout checked below.
            Assert.True(Until(() => states.Contains(State.Failed), 8000));
            Assert.True(watch.ElapsedMilliseconds >= 5000);
            // The stalled read fails before Uploading is ever reported.
            Assert.Equal(new[] { State.Failed }, states);
            Assert.True(Logged("ERR: Timed out attempting to upload driver"));
        }
        finally
        {
            // Opening the pipe for writing releases the read that is blocked on it, so the folder
            // can be deleted.
            File.WriteAllText(image, "");
            Directory.Delete(Application.streamingAssetsPath, true);
            Application.streamingAssetsPath = assets;
        }
    }

    [Fact]
    public void TheNetworkBoardTakesItsImageOverTheAirThenTheDriverRestartsAndSyncsTime()
    {
        StartStudio();
        SerialController head = Driver();
        // The image is read from the real assets so the board's copy can be compared byte for
        // byte.
        byte[] image = File.ReadAllBytes(Path.Combine(Application.streamingAssetsPath, "BottangoArduinoDriver_Impulse.bin"));

        // The networked board takes no port name.
        Upload(head, "", HardwareArduinoLoader.BoardModel.Bottango_Impulse);
        Assert.Equal(SerialControllerStatus.Uploading, StatusOf(head));

        Assert.True(Until(() => states.Contains(State.Succeeded)));
        Assert.Equal(new[] { State.Uploading, State.Succeeded }, states);
        Assert.Equal(1.0, progress.Last());
        // The image arrives in 57-byte chunks, rounded up: 114 bytes is (114+56)/57 = 2 chunks and
        // 115 is 3.
        Assert.True(board.WaitFor(b => image.SequenceEqual(b.Firmware ?? new byte[0]) && b.FirmwareChunks == (image.Length + 56) / 57, 0));

        // After the upload the board's connection closes and the driver goes back to waiting for a
        // network connection.
        Assert.True(Until(() => board.IsClosed && StatusOf(head) == SerialControllerStatus.WaitingForNetworkConnection));
        int mark = Mark();
        // The board reconnects on the port held in the driver's networked metadata.
        board.ConnectTcp("127.0.0.1", ((SerialCommunicationType_Networked_MetaData)SerialCommsManager.Instance.controllerMetaData[head].communicationTypeMetaData).networkPort);
        // All four servos register again on the new connection.
        Assert.True(Until(b => b.ReceivedSnapshot().Skip(mark).Count(line => line.StartsWith("rSVPin")) == 4));

        mark = Mark();
        // Moving the last sync 30 s into the past makes the driver send a tSYN.
        head.SetLastTimeSyncMS(SerialTime.Now - 30000);
        Assert.True(Until(b => b.ReceivedSnapshot().Skip(mark).Any(line => line.StartsWith("tSYN"))));
    }

    [Theory]
    [InlineData(HardwareArduinoLoader.BoardModel.UnoNano, "BottangoArduinoDriverUno.ino.hex")]
    [InlineData(HardwareArduinoLoader.BoardModel.Bottango_Impulse, "BottangoArduinoDriver_Impulse.bin")]
    public void AMissingFirmwareFileIsLogged(HardwareArduinoLoader.BoardModel model, string file)
    {
        StartStudio(live: false);
        string assets = Application.streamingAssetsPath;
        Application.streamingAssetsPath = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Upload(Driver(), "/dev/ttyEMUnone", model);
            // The logged message carries the full path of the missing file.
            Assert.True(Until(() => Logged(Path.Combine(Application.streamingAssetsPath, file))));
        }
        finally
        {
            Directory.Delete(Application.streamingAssetsPath, true);
            Application.streamingAssetsPath = assets;
        }
    }
}
