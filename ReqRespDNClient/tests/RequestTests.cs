/*
 * Checks Request against a local HttpListener that stands in for the request server. The
 * constructor picks a free loopback port, writes it and the host into Request's static settings,
 * and starts a background loop that records every request and answers with the current reply and
 * cookie fields. A test sets those two fields and calls SendRequest through Send. It then inspects
 * received and bodies for what went over the wire, and the out values for what Request made of the
 * reply. xUnit builds a fresh instance per test and calls Dispose after it, so each test gets its
 * own listener and has the static host and port set anew.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ReqRespDNClient;
using Xunit;

namespace ReqRespDNClient.Tests
{
    /// <summary>
    /// Request's settings are static, so all its tests stand in this one class and run one after another.
    /// </summary>
    public class RequestTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Filled by the listener loop in arrival order, so index 0 is the first request of the
        /// current test and Count tells how many tries reached the server.
        /// </summary>
        readonly List<HttpListenerRequest> received = new List<HttpListenerRequest>();
        readonly List<byte[]> bodies = new List<byte[]>();
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Reply text in the form "RC:", code, newline, data; tests change it before they send.
        /// </summary>
        string reply = "RC:0\n";
        /// <summary>
        /// Null means the reply carries no Set-Cookie header.
        /// </summary>
        string cookie;

        // Points Request at a server on a free loopback port that records each request and answers
        // it with reply, setting cookie when one is given.
        public RequestTests()
        {
            // Binding to port 0 lets the system choose an unused port; the socket is stopped again
            // so that HttpListener can take the same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Request.sPort = (ushort)((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Request.sHostServer = "http://localhost";
            listener.Prefixes.Add("http://localhost:" + Request.sPort + "/");
            listener.Start();
            // GetContext blocks until a request arrives; once Dispose closes the listener, it
            // throws and ends this loop inside the task.
            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    var body = new MemoryStream();
                    // The whole body is copied out before the response is closed, so tests can
                    // compare its raw bytes with an encoding's output.
                    context.Request.InputStream.CopyTo(body);
                    received.Add(context.Request);
                    bodies.Add(body.ToArray());
                    if (cookie != null)
                    {
                        context.Response.AppendHeader("Set-Cookie", cookie);
                    }
                    var data = Encoding.ASCII.GetBytes(reply);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    // Closing the response sends it, and the client waits until then.
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Resets the outputs first, so a test never sees values left from an earlier call; the
        /// caller name passed is "test".
        /// </summary>
        static bool Send(Request request, uint rid, string payload, out string data, out uint code, bool retry = false)
        {
            data = null;
            code = 0;
            return request.SendRequest(rid, payload, ref data, ref code, retry, "test");
        }

        [Fact]
        public void SendRequestPostsPayloadAndReadsReply()
        {
            reply = "RC:7\nfruit list";
            cookie = "session=abc; Path=/";
            var request = new Request();
            string data;
            uint code;
            Assert.True(Send(request, 42, "apple", out data, out code));
            Assert.Equal(7u, code);
            Assert.Equal("fruit list", data);
            Assert.Equal("POST", received[0].HttpMethod);
            // The RID travels in the query string of a POST to /SIMPLEREQUEST. The payload goes in
            // the body as UTF-16LE by default, so "apple" is 10 bytes.
            Assert.Equal("/SIMPLEREQUEST?RID=42", received[0].Url.PathAndQuery);
            Assert.Equal(Encoding.Unicode.GetBytes("apple"), bodies[0]);

            request.bForceASCII = true;
            Assert.True(Send(request, 42, "pear", out data, out code));
            // With bForceASCII set, "pear" is sent as 4 bytes.
            Assert.Equal(Encoding.ASCII.GetBytes("pear"), bodies[1]);
            // The session cookie set by the first reply comes back on the second request, so one
            // Request keeps its cookies between calls.
            Assert.Equal("abc", received[1].Cookies["session"].Value);
        }

        [Theory]
        [InlineData(null, true, 1)]
        [InlineData("h", true, 1)]
        [InlineData("http://localhost", false, 1)]
        [InlineData("http://localhost", true, 0)]
        public void SendRequestRefusesMissingSettings(string host, bool portSet, int rid)
        {
            // Changes the static host for this case only; the constructor for the next case sets
            // it back.
            Request.sHostServer = host;
            if (!portSet)
            {
                Request.sPort = 0;
            }
            string data;
            uint code;
            // Each case (null host, the bare host "h", port 0, RID 0) is refused before anything
            // is sent, and code is set to UInt32.MaxValue.
            Assert.False(Send(new Request(), (uint)rid, "x", out data, out code));
            Assert.Equal(UInt32.MaxValue, code);
            Assert.Empty(received);
        }

        [Fact]
        public void SendRequestHandlesBadReplies()
        {
            reply = "no status";
            string data;
            uint code;
            Assert.False(Send(new Request(), 1, "x", out data, out code));
            Assert.Equal("Error - Unrecognized Response", data);

            // 2147483649 is one more than int.MaxValue, so the code is read as an unsigned 32-bit
            // number, and a code this large still gives true.
            reply = "RC:2147483649\nserver failed";
            Assert.True(Send(new Request(), 1, "x", out data, out code));
            Assert.Equal(2147483649u, code);
            Assert.Equal("server failed", data);

            // A reply with no newline fails parsing: two tries with retry, one without.
            reply = "RC:5";
            Assert.False(Send(new Request(), 1, "x", out data, out code, true));
            // One request each for the two replies above plus two tries for this one make 4; the
            // send without retry adds one, making 5.
            Assert.Equal(4, received.Count);
            Assert.False(Send(new Request(), 1, "x", out data, out code, false));
            Assert.Equal(5, received.Count);
        }

        [Fact]
        public void RecordErrMsgAppendsToLogFileAndStartsOverPastLimit()
        {
            var log = Path.Combine(dir, "client.log");
            // 8,192,001 characters put the log over the size at which RecordErrMsg starts the file
            // over, so afterwards the file holds only the new entry.
            File.WriteAllText(log, new string('x', 8192001));
            // The path is given inside double quotes, which Request is expected to strip.
            Request.sLogFilePath = "\"" + log + "\"";
            Request.RecordErrMsg("Caller", "message one");
            // Cleared so that later tests don't write to this file.
            Request.sLogFilePath = null;
            var text = File.ReadAllText(log);
            // An entry begins with the running program's full path and "(", and ends with the
            // caller, the message and a line break.
            Assert.StartsWith(Process.GetCurrentProcess().MainModule.FileName + "(", text);
            Assert.EndsWith(": Caller: message one" + Environment.NewLine, text);
        }

        [Fact]
        public void ExceptionHandlingLogsUnhandledExceptionAndExitsWith5()
        {
            // Found by swapping tests/bin for example/bin in the test's output folder, so the
            // example must be built with the same configuration.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin")), "ReqRespExample.exe");
            var log = Path.Combine(dir, "example.log");
            // The arguments are host, port, RID, log file and one payload. "port" is not a number,
            // so ushort.Parse throws a FormatException before any request, and it reaches the
            // unhandled-exception handler, which logs it.
            var info = new ProcessStartInfo("mono", string.Format("\"{0}\" http://localhost port 1 \"{1}\" x", exe, log)) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(5, process.ExitCode);
            }
            Assert.Contains("CurrentDomain_UnhandledException: System.FormatException", File.ReadAllText(log));
        }

        [Fact]
        public void ValidateServerCertificateAcceptsOnlyCertificatesWithoutErrors()
        {
            // The calls pass null for sender, certificate and chain; only SslPolicyErrors.None
            // gives true.
            Assert.True(Request.ValidateServerCertificate(null, null, null, SslPolicyErrors.None));
            Assert.False(Request.ValidateServerCertificate(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        }
    }
}
