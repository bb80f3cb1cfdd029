/*
 * An exception with a fixed message for a driver that never answered the handshake.
 */
using System;

namespace BotTangoSerial
{
    public class HandshakeTimeoutException : Exception
    {
        public HandshakeTimeoutException() : base("The driver did not answer the handshake")
        {
        }
    }
}
