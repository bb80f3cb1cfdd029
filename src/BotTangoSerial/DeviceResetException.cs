/*
 * An exception with a fixed message for a driver that reset.
 */
using System;

namespace BotTangoSerial
{
    public class DeviceResetException : Exception
    {
        public DeviceResetException() : base("The driver reset")
        {
        }
    }
}
