namespace BotTangoSerial
{
    /// <summary>
    /// The check value sent after each command line as ",h&lt;hash&gt;": the sum of the line's
    /// character codes, so the board can tell a line that arrived damaged.
    /// </summary>
    public static class CommandHasher
    {
        public static int Hash(string data)
        {
            int hash = 0;
            foreach (char c in data)
            {
                hash += c;
            }
            return hash;
        }
    }
}
