using BotTangoSerial;

/// <summary>
/// Asks the driver who it is: "hRQ,&lt;api version&gt;", answered with "HSK,&lt;driver version&gt;".
/// A Dynamixel bus has no driver to ask, so it is taken as answered once its port is open.
/// </summary>
public class CommandIntent_RequestHandshake : ICommandIntent
{
    private const string HANDSHAKE_REQUEST = "hRQ";
    private const string HANDSHAKE_RESPONSE = "HSK";
    private const string NAME = "Request Handshake";

    private readonly SerialController controller;
    private readonly IBridgeStartArguments startArguments;
    private bool txCompleted;
    private bool rxComplete;

    public CommandIntent_RequestHandshake(SerialController controller, IBridgeStartArguments startArguments)
    {
        this.controller = controller;
        this.startArguments = startArguments;
    }

    public string UniqueCommandID => HANDSHAKE_REQUEST;

    public string ExpectedVersion => startArguments.VersionNumber;

    public bool IsTxComplete => txCompleted;

    public bool IsRxComplete => rxComplete;

    public IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        txCompleted = true;
        if (communicationType == SerialCommunicationType.Dynamixel)
        {
            // The bus bridge logs and stays closed when its port or baud rate fails.
            if (!controller.HasOpenBridge)
            {
                throw new SerialDeviceException("The Dynamixel bus did not open");
            }
            rxComplete = true;
            controller.HandleHandshakeResponse(startArguments.VersionNumber);
            return null;
        }
        return new ExecutableCommand_BottangoSerialAPI(NAME, this, HANDSHAKE_REQUEST, startArguments.APIVersion);
    }

    /// <summary>
    /// Nothing else may go out until the driver has answered.
    /// </summary>
    public bool BlockStartNewCommandUntilComplete()
    {
        return true;
    }

    public bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        if (rxComplete || !(response is string line) || !line.StartsWith(HANDSHAKE_RESPONSE + ","))
        {
            return false;
        }
        rxComplete = true;
        controller.HandleHandshakeResponse(line.Substring(HANDSHAKE_RESPONSE.Length + 1));
        return true;
    }
}
