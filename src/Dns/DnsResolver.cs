/*
 * Sends one DNS query over UDP and returns the parsed reply through the Begin/End asynchronous
 * pattern. BeginDnsRequest queues ExecuteDnsRequest on the thread pool, which picks a random
 * server from the shared static list, serializes the message and starts a send.
 * SocketEventArgs_Completed then handles the send and each receive in turn, skipping datagrams
 * that don't match, until it parses a reply. Each path it handles ends in SetAsCompleted, which
 * EndDnsRequest waits on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using PhoneNetTools.Utilities;

namespace PhoneNetTools.Dns
{
    public class DnsResolver
    {
        public const int DnsPort = 53;
        public const int MaximumDnsUdpMessageSize = 512;
        private const int RequestTimeoutMilliseconds = 5000;
        /// <summary>
        /// Shared by all requests and only used inside the lock on _nameServers, since Random is
        /// not thread-safe.
        /// </summary>
        private static readonly Random _random;
        private static readonly List<IPAddress> _nameServers;

        #region Name Servers

        /// <summary>
        /// Returns a copy taken under the lock, so later additions or clears don't change a
        /// collection already handed out.
        /// </summary>
        public static ReadOnlyCollection<IPAddress> NameServers
        {
            get
            {
                lock (_nameServers)
                {
                    return new List<IPAddress>(_nameServers).AsReadOnly();
                }
            }
        }

        public static void ClearNameServers()
        {
            lock (_nameServers)
            {
                _nameServers.Clear();
            }
        }

        public static void AddNameServer(IPAddress address)
        {
            lock (_nameServers)
            {
                _nameServers.Add(address);
            }
        }

        /// <summary>
        /// Picks uniformly among the current servers; with two servers, Next(0, 2) yields index 0
        /// or 1. An empty list gives null, which ExecuteDnsRequest turns into a failed result.
        /// </summary>
        protected static IPAddress SelectRandomNameServer()
        {
            IPAddress result;
            lock (_nameServers)
            {
                if (_nameServers.Count == 0) return null;

                int index = _random.Next(0, _nameServers.Count);
                result = _nameServers[index];
            }
            return result;
        }
        #endregion

        static DnsResolver()
        {
            _random = new Random();
            _nameServers = new List<IPAddress>();

            // add Open DNS servers
            _nameServers.Add(IPAddress.Parse("208.67.222.222"));
            _nameServers.Add(IPAddress.Parse("208.67.220.220"));
        }

        /// <summary>
        /// Rejects a null message, or one without questions, before any work is queued. The
        /// callback runs on whichever thread completes the request.
        /// </summary>
        public IAsyncResult BeginDnsRequest(Message message, AsyncCallback callback, object state)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            if (message.Questions.Count < 1)
            {
                throw new ArgumentException("The message contains no questions.");
            }
            
            var result = new AsyncResult<Message>(callback, state);
            var container = new InternalDataContainer { AsyncResult = result, Message = message };

            System.Threading.ThreadPool.QueueUserWorkItem(ExecuteDnsRequest, container);

            return result;
        }

        /// <summary>
        /// Per-request state passed through the thread pool and the socket's UserToken. NameServer
        /// keeps the endpoint the query went to, so replies can be checked against it.
        /// </summary>
        private class InternalDataContainer
        {
            public IAsyncResult AsyncResult { get; set; }
            public Message Message { get; set; }
            public EndPoint NameServer { get; set; }
        }

        /// <summary>
        /// Blocks until the request finishes and throws the stored exception, such as a
        /// SocketException on timeout, instead of returning.
        /// </summary>
        public Message EndDnsRequest(IAsyncResult asyncResult)
        {
            var result = asyncResult as AsyncResult<Message>;

            if (result == null)
            {
                throw new ArgumentException("Invalid IAsyncResult used to called EndDnsRequest.");
            }

            return result.EndInvoke();
        }

        private static void ExecuteDnsRequest(object state)
        {
            var arg = (InternalDataContainer) state;
            var result = (AsyncResult<Message>) arg.AsyncResult;

            Socket socket = null;
            SocketAsyncEventArgs socketEvtArg = null;

            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                socketEvtArg = new SocketAsyncEventArgs {UserToken = arg};
                socketEvtArg.Completed += SocketEventArgs_Completed;

                IPAddress addr = SelectRandomNameServer();
                if (addr == null)
                {
                    throw new InvalidOperationException("No name servers given, cannot proceed.");
                }

                socketEvtArg.RemoteEndPoint = arg.NameServer = new IPEndPoint(addr, DnsPort);

                byte[] rawData = arg.Message.ToRawData();
                socketEvtArg.SetBuffer(rawData, 0, rawData.Length);

                // closing the socket ends a request whose reply has not come in time
                System.Threading.Tasks.Task.Delay(RequestTimeoutMilliseconds).ContinueWith(task => socket.Close());
                // SendToAsync returns false when it finished synchronously, and the Completed
                // event then doesn't fire, so the handler is called directly here and in the
                // receive steps.
                if (!socket.SendToAsync(socketEvtArg))
                {
                    SocketEventArgs_Completed(socket, socketEvtArg);
                }
            }
            catch (Exception ex)
            {
                // A failure during setup releases whatever was created and completes the result
                // with the exception, so the caller is not left waiting.
                if (socketEvtArg != null)
                {
                    socketEvtArg.Dispose();
                }

                if (socket != null)
                {
                    socket.Close();
                }

                result.SetAsCompleted(null, ex, false);
            }
        }

        private static void SocketEventArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            var container = e.UserToken as InternalDataContainer;
            var result = container.AsyncResult as AsyncResult<Message>;
            var socket = sender as Socket;

            if (e.SocketError != SocketError.Success)
            {
                e.Dispose();
                socket.Close();

                // OperationAborted is reported as TimedOut because the timer's close is what
                // aborts a pending operation; other error codes pass through unchanged.
                var socketException = new SocketException((int) (e.SocketError == SocketError.OperationAborted ? SocketError.TimedOut : e.SocketError));
                result.SetAsCompleted(null, socketException, false);
                return;
            }

            try
            {
                switch (e.LastOperation)
                {
                    case SocketAsyncOperation.SendTo:
                        // After the query is sent, the same event args are reused to receive into
                        // a fresh 512-byte buffer.
                        e.SetBuffer(new byte[MaximumDnsUdpMessageSize], 0, MaximumDnsUdpMessageSize);
                        if (!socket.ReceiveFromAsync(e))
                        {
                            SocketEventArgs_Completed(socket, e);
                        }
                        break;
                    case SocketAsyncOperation.ReceiveFrom:
                        // a datagram from another sender or for another query is not the reply: wait for the next one
                        if (!e.RemoteEndPoint.Equals(container.NameServer) || BigEndianBitConverter.ToUInt16(e.Buffer, 0) != container.Message.Id)
                        {
                            if (!socket.ReceiveFromAsync(e))
                            {
                                SocketEventArgs_Completed(socket, e);
                            }
                            break;
                        }
                        // The whole buffer is parsed, and bytes past the reply's end stay unread
                        // because parsing follows the section counts in the header.
                        byte[] rawData = e.Buffer;
                        e.Dispose();
                        socket.Close();

                        var msg = new Message();
                        msg.InitializeFrom(rawData);

                        result.SetAsCompleted(msg, null, false);
                        break;
                    default:
                        var operationException = new Exception("Socket event args reported invalid operation: " + e.LastOperation);
                        result.SetAsCompleted(null, operationException, false);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures while parsing or starting a receive release the socket and complete the
                // result with the exception.
                e.Dispose();
                socket.Close();

                result.SetAsCompleted(null, ex, false);
            }
        }
    }
}
