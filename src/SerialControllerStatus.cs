/// <summary>
/// Where a driver's link stands, as shown in the hardware menu.
/// </summary>
public enum SerialControllerStatus
{
    NoPort,
    MasterNotLive,
    ControllerNotLive,
    EmptyQuery,
    MultipleQueryHits,
    CollidedQuery,
    CollidedController,
    BadExactPort,
    PortIsBusy,
    PortStillClosing,
    CantOpenPort,
    WaitingForNetworkConnection,
    WaitingForHandshake,
    HandshakeTimedOut,
    BadVersion,
    Connected,
    NotAcceptingCommands,
    CommandUndelivered,
    Resetting,
    MiscError,
    Uploading,
    UploadingSuccess,
    UploadFailed
}
