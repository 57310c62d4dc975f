namespace CardTerm
{
    public static class Ingenico
    {
        /// <summary>
        /// LRC of a frame: the XOR of every byte given.
        /// </summary>
        public static byte IzracunajLRC(byte[] poruka)
        {
            byte lrc = 0;
            foreach (var b in poruka)
            {
                lrc ^= b;
            }
            return lrc;
        }
    }
}
