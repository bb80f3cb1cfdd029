namespace BotTangoSerial
{
    public interface ICurveCommandIntent : ICommandIntent
    {
        /// <summary>
        /// Makes the next packet go out even if its value has not changed.
        /// </summary>
        void SetForceSend();
    }
}
