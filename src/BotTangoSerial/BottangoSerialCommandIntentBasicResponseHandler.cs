namespace BotTangoSerial
{
    /// <summary>
    /// A driver acknowledges a command it carried out with an "OK" line.
    /// </summary>
    public static class BottangoSerialCommandIntentBasicResponseHandler
    {
        public const string READY = "OK";

        public static bool ResponseIsReady(object response, out bool rxComplete)
        {
            rxComplete = response is string line && line == READY;
            return rxComplete;
        }
    }
}
