namespace PhoneNetTools.Dns
{
    /// <summary>
    /// The OPCODE values of a message header as defined in chapter 4.1.1. in RFC 1035.
    /// </summary>
    public enum OpCode
    {
        Query = 0,
        InverseQuery = 1,
        Status = 2
    }
}
