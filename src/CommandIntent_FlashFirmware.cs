using System;
using ArduinoUploader;
using BotTangoSerial;

/// <summary>
/// Sends a firmware image to a networked board over its own link, holding the link until done:
/// "fwB,&lt;size&gt;" begins, "fwC,&lt;offset&gt;,&lt;base64 bytes&gt;" carries each chunk (sized to
/// the driver's longest command) and "fwE" ends. The board answers each with OK, or refuses with a
/// line starting "fwF". Progress is reported as chunks are taken, Uploading and then Succeeded once
/// the board took the end; onComplete tells how it ended.
/// </summary>
public class CommandIntent_FlashFirmware : ICommandIntent
{
    private const string BEGIN = "fwB";
    private const string CHUNK = "fwC";
    private const string END = "fwE";
    private const string REFUSED = "fwF";
    private const string NAME = "Flash Firmware";

    private readonly byte[] image;
    private readonly IProgress<double> progress;
    private readonly IArduinoUploaderLogger logger;
    private readonly Action<bool> onComplete;

    private bool beginSent;
    private bool endSent;
    private int sentBytes;
    private bool awaitingAnswer;
    private bool finished;

    public CommandIntent_FlashFirmware(byte[] image, IProgress<double> progress, IArduinoUploaderLogger logger, Action<bool> onComplete)
    {
        this.image = image;
        this.progress = progress;
        this.logger = logger;
        this.onComplete = onComplete;
    }

    public string UniqueCommandID => CHUNK;

    public bool IsTxComplete => endSent || finished;

    public bool IsRxComplete => !awaitingAnswer;

    public bool BlockStartNewCommandUntilComplete()
    {
        return true;
    }

    public IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        awaitingAnswer = true;
        if (!beginSent)
        {
            beginSent = true;
            progress?.Report(0);
            return new ExecutableCommand_BottangoSerialAPI(NAME, this, BEGIN, image.Length);
        }
        if (sentBytes < image.Length)
        {
            // Room is left for the word, the offset and the check value; base64 takes 4 characters
            // for each 3 bytes.
            int chunkSize = Math.Max(3, (((CommandConfiguration_BottangoSerialAPI)commandConfiguration).MaxCommandLength - 24) / 4 * 3);
            int length = Math.Min(chunkSize, image.Length - sentBytes);
            IExecutableCommand chunk = new ExecutableCommand_BottangoSerialAPI(NAME, this, CHUNK, sentBytes, Convert.ToBase64String(image, sentBytes, length));
            sentBytes += length;
            return chunk;
        }
        endSent = true;
        return new ExecutableCommand_BottangoSerialAPI(NAME, this, END);
    }

    public bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        if (!awaitingAnswer || !(response is string line))
        {
            return false;
        }
        if (line == BottangoSerialCommandIntentBasicResponseHandler.READY)
        {
            awaitingAnswer = false;
            progress?.Report((double)sentBytes / image.Length);
            if (endSent)
            {
                finished = true;
                logger?.Info("Firmware of " + image.Length + " bytes flashed");
                logger?.SetState(State.Uploading);
                logger?.SetState(State.Succeeded);
                onComplete(true);
            }
            return true;
        }
        if (line.StartsWith(REFUSED))
        {
            awaitingAnswer = false;
            finished = true;
            logger?.SetState(State.Failing);
            logger?.Error("The board refused the firmware: " + line, null);
            onComplete(false);
            return true;
        }
        return false;
    }
}
