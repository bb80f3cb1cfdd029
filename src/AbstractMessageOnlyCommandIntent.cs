/*
 * Sends a one-packet command over the Bottango serial API and waits for a single acknowledgement.
 * The first request marks the command as sent. Over Dynamixel nothing is sent, and the command
 * counts as received at once. Otherwise a packet is built from the code and arguments, and the
 * command counts as received on the driver's "OK" line.
 */
using BotTangoSerial;

/// <summary>
/// A command of one packet, its code and any arguments, acknowledged once.
/// </summary>
public abstract class AbstractMessageOnlyCommandIntent : ICommandIntent
{
    private bool txCompleted;
    private bool rxComplete;

    protected abstract string GetCommandCode();

    protected abstract string GetName();

    protected virtual object[] GetArguments()
    {
        return new object[0];
    }

    public string UniqueCommandID => GetCommandCode();

    public bool IsTxComplete => txCompleted;

    public bool IsRxComplete => rxComplete;

    public IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        txCompleted = true;
        if (communicationType == SerialCommunicationType.Dynamixel)
        {
            rxComplete = true;
            return null;
        }
        object[] arguments = GetArguments();
        // For example, two arguments give three tokens: the code at index 0, then the arguments at
        // 1 and 2.
        object[] tokens = new object[arguments.Length + 1];
        tokens[0] = GetCommandCode();
        arguments.CopyTo(tokens, 1);
        return new ExecutableCommand_BottangoSerialAPI(GetName(), this, tokens);
    }

    public bool BlockStartNewCommandUntilComplete()
    {
        return false;
    }

    public bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        // Once acknowledged, the intent claims no further responses.
        if (rxComplete)
        {
            return false;
        }
        return BottangoSerialCommandIntentBasicResponseHandler.ResponseIsReady(response, out rxComplete);
    }
}
