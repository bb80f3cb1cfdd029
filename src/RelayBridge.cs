using System.Collections.Concurrent;
using BotTangoSerial;

/// <summary>
/// A child driver reached through its parent: commands wait in queuedWrite until the parent's
/// loop takes them, and the parent puts the child's replies in queuedRead.
/// </summary>
public class RelayBridge : ISerialBridge
{
    public readonly ConcurrentQueue<IExecutableCommand> queuedWrite = new ConcurrentQueue<IExecutableCommand>();
    public readonly ConcurrentQueue<string> queuedRead = new ConcurrentQueue<string>();

    private readonly BridgeStartArguments_Relay args;
    private readonly string controllerName;

    public RelayBridge(BridgeStartArguments_Relay args, string controllerName)
    {
        this.args = args;
        this.controllerName = controllerName;
    }

    public string PortName => "Relay to " + args.parentController.Name;

    public bool IsOpen => args.parentController.IsStarted;

    /// <summary>
    /// Nothing new is taken while an earlier command still waits for the parent.
    /// </summary>
    public bool Blocked => !queuedWrite.IsEmpty;

    public bool SendCommand(IExecutableCommand command)
    {
        if (command == null)
        {
            return false;
        }
        command.MakeRelay(args.childController);
        Utils.Log("  >> (t" + SerialTime.Now + ") " + controllerName + " relayed \"" + command.Dump + "\" (" + command.Name + ")");
        queuedWrite.Enqueue(command);
        return true;
    }

    public bool SendStopCommand(IExecutableCommand command)
    {
        return SendCommand(command);
    }

    public object Read()
    {
        return queuedRead.TryDequeue(out string response) ? response : null;
    }

    public void ClearIncomingBuffer()
    {
        queuedRead.Clear();
    }

    public void ClosePort()
    {
        queuedWrite.Clear();
        queuedRead.Clear();
    }
}
