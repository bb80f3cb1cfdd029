using System.Collections.Concurrent;
using BotTangoSerial;

/// <summary>
/// A link with no device: every command is logged and nothing is sent. It answers as a board
/// would, so the handshake, registrations and curves go on as usual.
/// </summary>
public class JustLogSerialBridge : ISerialBridge
{
    private readonly ConcurrentQueue<string> answers = new ConcurrentQueue<string>();

    public string PortName => "just logging";

    public bool IsOpen => true;

    public bool Blocked => false;

    public bool SendCommand(IExecutableCommand command)
    {
        if (command == null)
        {
            return false;
        }
        Utils.Log("  >> (t" + SerialTime.Now + ") just logging \"" + command.Dump + "\" (" + command.Name + ")");
        if (command.OriginatingIntent is CommandIntent_RequestHandshake handshake)
        {
            answers.Enqueue("HSK," + handshake.ExpectedVersion);
        }
        else
        {
            answers.Enqueue(BottangoSerialCommandIntentBasicResponseHandler.READY);
        }
        return true;
    }

    public bool SendStopCommand(IExecutableCommand command)
    {
        return SendCommand(command);
    }

    public object Read()
    {
        return answers.TryDequeue(out string answer) ? answer : null;
    }

    public void ClearIncomingBuffer()
    {
        answers.Clear();
    }

    public void ClosePort()
    {
        answers.Clear();
    }
}
