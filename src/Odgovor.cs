namespace CardTerm
{
    /// <summary>
    /// The result of one terminal message, as the protocols and transports fill it.
    /// </summary>
    public class Odgovor
    {
        /// <summary>
        /// 1 when the transaction is approved.
        /// </summary>
        public int Status { get; set; }
        public string ErrNumber { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Amount in minor units.
        /// </summary>
        public int Amount { get; set; }
        public string Crn { get; set; }
        public string Payment { get; set; }
        /// <summary>
        /// The card slip, as JsonSlip.GenerateSlip returns it.
        /// </summary>
        public string Receipt { get; set; }
    }
}
