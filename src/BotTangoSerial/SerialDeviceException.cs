using System;

namespace BotTangoSerial
{
    /// <summary>
    /// An error the driver reported, or a link that could not be opened.
    /// </summary>
    public class SerialDeviceException : Exception
    {
        public SerialDeviceException(string message) : base(message)
        {
        }
    }
}
