// Stand-in for the request server that ReqRespDNClient's Request talks to; the real server is not
// part of this project. `ReqRespServer <port>` listens on http://localhost:<port>/ and answers
// POST /SIMPLEREQUEST?RID=n with "RC:0\n" followed by the RID, the client's session number and the
// payload; a client that brings no "session" cookie gets a new, numbered one.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ReqRespServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();
            int sessions = 0;
            while (true)
            {
                var context = listener.GetContext();
                var response = context.Response;
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/SIMPLEREQUEST")
                {
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    var bytes = body.ToArray();
                    // Request sends UTF-16LE unless it is forced to ASCII.
                    var payload = (Array.IndexOf(bytes, (byte)0) >= 0 ? Encoding.Unicode : Encoding.ASCII).GetString(bytes);
                    var session = context.Request.Cookies["session"];
                    if (session == null)
                    {
                        session = new Cookie("session", (++sessions).ToString(), "/");
                        response.SetCookie(session);
                    }
                    var reply = Encoding.ASCII.GetBytes(string.Format("RC:0\nRID={0} session={1} payload={2}",
                        context.Request.QueryString["RID"], session.Value, payload));
                    response.OutputStream.Write(reply, 0, reply.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }
    }
}
