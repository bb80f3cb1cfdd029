/*
 * Lets whoever started a controller react to its handshake, errors, stopping, requests from the
 * driver and finished effector syncs.
 */
using System;

namespace BotTangoSerial
{
    /// <summary>
    /// How a controller's loop thread reports back.
    /// </summary>
    public interface ISerialControllerCallbacks
    {
        /// <summary>
        /// versionMatches is true only when the reported version equals the expected one; only then
        /// are the effectors registered.
        /// </summary>
        void OnHandshakeComplete(SerialController controller, string driverVersion, bool versionMatches);
        void OnError(SerialController controller, Exception exception, bool fatal);
        void OnControllerStopped(SerialController controller, string portDisplayName);
        void OnIncomingRequest(SerialController controller, string request);
        void OnEffectorSyncComplete(SerialController controller, string effectorIdentifier);
    }
}
