using System;
using ReqRespDNClient;

namespace ReqRespExample
{
    /// <summary>
    /// ReqRespExample server port rid log_file payload...: sends each payload to the request server
    /// and prints its reply; exits 1 when any request failed.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            Request.EnableExceptionHandling();
            Request.sLogFilePath = args[3];
            Request.sHostServer = args[0];
            // A port that is not a number is an unhandled exception: the library logs it and exits 5.
            Request.sPort = ushort.Parse(args[1]);
            var request = new Request();
            int exitCode = 0;
            for (int i = 4; i < args.Length; i++)
            {
                string data = null;
                uint code = 0;
                if (request.SendRequest(uint.Parse(args[2]), args[i], ref data, ref code, true, "ReqRespExample"))
                {
                    Console.WriteLine("RC={0} {1}", code, data);
                }
                else
                {
                    Console.WriteLine("Request failed: " + args[i]);
                    exitCode = 1;
                }
            }
            return exitCode;
        }
    }
}
