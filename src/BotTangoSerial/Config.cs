namespace BotTangoSerial
{
    /// <summary>
    /// Process-wide serial settings: in JustLogging mode every link only logs its commands.
    /// </summary>
    public static class Config
    {
        public static SerialMode SerialMode = SerialMode.Normal;
    }
}
