/*
 * Starts dnsmasq in the foreground with dnsmasq.conf from the test output directory and watches
 * its standard error for a line containing "started". Only then is loopback made the resolver's
 * only name server. The list found beforehand is copied when the object is built, and Dispose
 * kills dnsmasq and restores that list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using PhoneNetTools.Dns;

namespace PhoneNetTools.Tests
{
    /// <summary>
    /// Runs dnsmasq with the test zone of dnsmasq.conf on 127.0.0.1 port 53 and makes it the only name server,
    /// then stops it and puts back the name servers it found.
    /// </summary>
    public sealed class DnsmasqFixture : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so it captures the list before
        /// it is cleared.
        /// </summary>
        private readonly List<IPAddress> _foundNameServers = new List<IPAddress>(DnsResolver.NameServers);
        private readonly Process _dnsmasq;

        public DnsmasqFixture()
        {
            var output = new StringBuilder();
            var started = new ManualResetEventSlim();
            string config = Path.Combine(AppContext.BaseDirectory, "dnsmasq.conf");
            _dnsmasq = new Process
            {
                StartInfo = new ProcessStartInfo("dnsmasq", "--keep-in-foreground --conf-file=" + config)
                {
                    RedirectStandardError = true
                }
            };
            // Error lines arrive on other threads, so the buffer is locked. e.Data is null when
            // the stream ends, and that case is checked before Contains.
            _dnsmasq.ErrorDataReceived += (sender, e) =>
            {
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
                if (e.Data != null && e.Data.Contains("started"))
                {
                    started.Set();
                }
            };
            _dnsmasq.Start();
            // Without BeginErrorReadLine after Start, no ErrorDataReceived events are raised and
            // the wait would time out.
            _dnsmasq.BeginErrorReadLine();

            // On a timeout, Dispose stops the process and restores the name servers, and the
            // collected output goes into the exception.
            if (!started.Wait(TimeSpan.FromSeconds(10)))
            {
                Dispose();
                throw new InvalidOperationException("dnsmasq did not start: " + output);
            }

            DnsResolver.ClearNameServers();
            DnsResolver.AddNameServer(IPAddress.Loopback);
        }

        public void Dispose()
        {
            // A dnsmasq that already exited, for example after a bad configuration, is not killed.
            // WaitForExit makes sure the process is gone before the name servers are restored.
            if (!_dnsmasq.HasExited)
            {
                _dnsmasq.Kill();
                _dnsmasq.WaitForExit();
            }

            DnsResolver.ClearNameServers();
            foreach (IPAddress address in _foundNameServers)
            {
                DnsResolver.AddNameServer(address);
            }
        }
    }
}
