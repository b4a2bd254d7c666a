namespace PhoneNetTools.Dns
{
    /// <summary>
    /// The RCODE values of a message header as defined in chapter 4.1.1. in RFC 1035.
    /// </summary>
    public enum ResponseCode
    {
        NoError = 0,
        FormatError = 1,
        ServerFailure = 2,
        NameError = 3,
        NotImplemented = 4,
        Refused = 5
    }
}
