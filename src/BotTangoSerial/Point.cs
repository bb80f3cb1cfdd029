namespace BotTangoSerial
{
    /// <summary>
    /// A curve point: X is a time in ms, Y a movement from 0 to 1.
    /// </summary>
    public struct Point
    {
        public float X;
        public float Y;

        public Point(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}
