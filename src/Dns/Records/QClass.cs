namespace PhoneNetTools.Dns.Records
{
    /// <summary>
    /// The CLASS and QCLASS values as defined in chapters 3.2.4. and 3.2.5. in RFC 1035.
    /// </summary>
    public enum QClass : ushort
    {
        IN = 1,
        CS = 2,
        CH = 3,
        HS = 4,
        ALL = 255
    }
}
