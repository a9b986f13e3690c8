namespace VelreRa.MODEL
{
    /// <summary>
    /// Clients of the outside services the data layer reaches.
    /// </summary>
    public static class Entities
    {
        /// <summary>The dialer's client (LoadJobEx).</summary>
        public static Dialer.DialerClient inicia = new Dialer.DialerClient();
    }
}
