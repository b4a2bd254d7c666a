/*
 * Raised for DNS failures, optionally carrying a response code and an inner exception.
 */
using System;

namespace PhoneNetTools.Dns
{
    public class DnsException : Exception
    {
        /// <summary>
        /// Stays at the default ResponseCode value when a constructor without errorCode is used.
        /// </summary>
        public ResponseCode ErrorCode { get; set; }

        public DnsException() { }

        public DnsException(string message) : base(message) { }

        public DnsException(string message, ResponseCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public DnsException(string message, Exception innerException) : base(message, innerException) { }

        public DnsException(string message, Exception innerException, ResponseCode errorCode) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }
}
