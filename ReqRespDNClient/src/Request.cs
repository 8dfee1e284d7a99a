/*
 * Sends XML payloads as HTTP POST requests to a configured host and port, and parses a reply that
 * begins with an "RC:" return-code line. Callers set the static host, port and optional log path
 * before calling SendRequest. Cookies are kept in a static container shared by all instances
 * across calls. Errors go to the console and to a size-capped log file through RecordErrMsg.
 * EnableExceptionHandling installs process-wide handlers that log the first unhandled exception
 * and then end the process.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace ReqRespDNClient
{
	public class Request
	{
		/// <summary>
		/// When true the payload is sent as ASCII; otherwise it is sent as UTF-16
		/// (UnicodeEncoding).
		/// </summary>
		public bool bForceASCII = false; 
		public static string sLogFilePath = null;
		public static string sHostServer = "127.0.0.1";
		public static ushort sPort = 0;
		/// <summary>
		/// Shared by both unhandled-exception handlers, so only the first exception from either
		/// source is logged.
		/// </summary>
		static bool bFirstException = true;
		/// <summary>
		/// Holds cookies returned by the server so that later requests send them back. Every access
		/// is locked because instances may run on different threads.
		/// </summary>
		static CookieContainer cookieContainer = new CookieContainer();

		static object logWriteLockObj = new object();
		public Request()
		{
			
		} 
		/// <summary>
		/// The handlers end the process, so UI-thread and non-UI exceptions both end with a log
		/// entry and an exit code.
		/// </summary>
		public static void EnableExceptionHandling()
		{
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
			Application.ThreadException += new ThreadExceptionEventHandler(ThreadExceptionHandler);
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		} 
		static void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs t)
		{
			if (bFirstException)
			{
				bFirstException = false;
				try
				{
					RecordErrMsg("ThreadExceptionHandler", t.Exception.ToString());
				}
				catch (Exception) {}
			} 
			// Exit code 4 marks a UI-thread exception; CurrentDomain_UnhandledException uses 5.
			Environment.Exit(4);
		} 
		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (bFirstException)
			{
				bFirstException = false;
				try
				{
					RecordErrMsg("CurrentDomain_UnhandledException", e.ExceptionObject.ToString());
				}
				catch (Exception) {}
			} 
			Environment.Exit(5);
		} 
		/// <summary>
		/// Returns true only when the reply starts with "RC:" and its code parses, even if that
		/// code is 0x80000000 or higher. With bRetryOnError it makes at most two attempts;
		/// otherwise one. retCode stays UInt32.MaxValue unless a code was parsed.
		/// </summary>
		public bool SendRequest(uint requestID, string xmlPayload, ref string returnedData, ref uint retCode, bool bRetryOnError, string caller)
		{
			retCode = System.UInt32.MaxValue;
			if(sHostServer == null || sHostServer.Length < 2)
			{
				RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "Host not set");
				return false;
			}
			if(sPort == 0 || sPort > ushort.MaxValue)
			{
				RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "Port not set");
				return false;
			}
			if(requestID == 0)
			{
				RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "RID not set");
				return false;
			}

			// This callback is process-wide, so it affects every HTTPS request in the process, not
			// just this one.
			System.Net.ServicePointManager.ServerCertificateValidationCallback =
				new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);

			ServicePointManager.Expect100Continue = false;
			ServicePointManager.UseNagleAlgorithm = false;
			int retryCount = 0;
			while(true)
			{
				if(retryCount != 0)
				{
					RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "Retrying previous failed call");
				}

				try
				{
					string urlString = string.Format("{0}:{1}/SIMPLEREQUEST?RID={2}", sHostServer, sPort, requestID);

					Uri cookieUri = new Uri(urlString);

					HttpWebRequest request = (HttpWebRequest) WebRequest.Create(urlString) ;
					// Each request gets its own container, filled from the shared one. Server-set
					// cookies are copied back after the response is read.
					request.CookieContainer = new CookieContainer();
					lock(cookieContainer) {
						request.CookieContainer.Add(cookieContainer.GetCookies(cookieUri));
					}

					request.UserAgent = "Mozilla/4.0 (compatible; MSIE+6.0; PA_ReqRespDN)";
					request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
					request.KeepAlive = false;
					request.Timeout = 30000;
					request.Method = "POST";

					byte[] data = null;
					if(bForceASCII)
					{
						ASCIIEncoding encoding = new ASCIIEncoding();
						data = encoding.GetBytes(xmlPayload);
					}
					else
					{
						UnicodeEncoding encoding = new UnicodeEncoding();
						data = encoding.GetBytes(xmlPayload);
					}
					request.ContentType = "application/octet-stream";
					request.ContentLength = data.Length;
					Stream newStream = request.GetRequestStream();
					newStream.Write(data, 0, data.Length);
					newStream.Close();

					WebResponse response = request.GetResponse();
					Stream stream = response.GetResponseStream();
					StreamReader reader = new StreamReader (stream, new System.Text.ASCIIEncoding());
					string result = reader.ReadToEnd();
					response.Close();

					lock(cookieContainer) {
						cookieContainer.Add(request.CookieContainer.GetCookies(cookieUri));
					}
					// Example: the reply "RC:0\nabc" gives crIdx 4, rcVal "0", retCode 0 and
					// returnedData "abc".
					if(result.IndexOf("RC:") == 0)
					{
						int crIdx = result.IndexOf("\n");
						// If there is no newline, crIdx is -1 and Substring throws; the outer
						// catch logs this and the call counts as failed.
						string rcVal = result.Substring(3, crIdx - 3);
						try
						{
							retCode = Convert.ToUInt32(rcVal);
							returnedData = result.Substring(crIdx + 1, result.Length -(crIdx + 1));
							if(retCode >= 0x80000000)
							{
								RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), string.Format("HTTPRequest failed with code {2}.  Payload=[{0}].  RetData=[{1}]", xmlPayload, returnedData, retCode));
							}
							return true;
						}
						catch(Exception excM)
						{
							RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), string.Format("Exception parsing result from web: Msg={0}, Source={1}, Stack={2}.  rcVal={3}, Data={4}", excM.Message, excM.Source, excM.StackTrace, rcVal, result));
						}
					}
					else
					{
						RecordErrMsg(string.Format("SendRequest[{0}:{1}] - data = {2}", caller, requestID, result), "unrecognized response -- no RC:");
						returnedData = "Error - Unrecognized Response";
					}
				}
				catch(Exception exc)
				{
					StringBuilder sb = new StringBuilder();
					sb.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}", exc.Message, exc.Source, exc.StackTrace);
					RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), sb.ToString());
				}
				
				if(!bRetryOnError)
				{
					break;
				}

				// After the first failure retryCount becomes 1 and the loop runs again. After a
				// second failure it reaches 2 and the loop stops.
				if(++retryCount >= 2)
				{
					break;
				}
			}
			return false;
		}
		
		public static bool ValidateServerCertificate(
			  object sender,
			  System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			  System.Security.Cryptography.X509Certificates.X509Chain chain,
			  System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			// Any SSL policy error rejects the server certificate, so the request fails.
			if(sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
			{
		        return true;
			}
			else
			{
		        Console.WriteLine("Certificate error: {0}", sslPolicyErrors);
				return false;
			}
		}
		/// <summary>
		/// Writes go to the console and, if a log path is set, append to the file under one lock,
		/// so lines from different threads do not interleave.
		/// </summary>
		public static void RecordErrMsg(string caller, string msg)
		{
			lock(logWriteLockObj)
			{
				try
				{
					Console.WriteLine(msg);
				}
				catch(Exception)
				{
				}
				if (sLogFilePath != null && msg != null && caller != null && sLogFilePath.Length > 0)
				{
					try
					{
						char[] quoteChars = {'"'};
						// The path is trimmed of surrounding quotes and stored back, so later
						// calls use the trimmed value.
						sLogFilePath = sLogFilePath.Trim(quoteChars);
						FileInfo fInfo = new FileInfo(sLogFilePath);
						// Once the log grows past 8192000 bytes it is deleted and restarted. If
						// the file does not exist yet, the exception from Length is swallowed.
						if(fInfo.Length > 8192000)
						{
							fInfo.Delete();
						}
					}
					catch(Exception )
					{
					}
					try
					{
						StreamWriter writer = File.AppendText(sLogFilePath);
						Process p = Process.GetCurrentProcess();
						int threadId = Thread.CurrentThread.ManagedThreadId;
						// Each line holds the executable path, process id, managed thread id, a
						// sortable local timestamp, the caller and the message.
						writer.WriteLine(String.Format("{0}({1}, T{2}): {3}: {4}: {5}",
							p.MainModule.FileName, p.Id, threadId, DateTime.Now.ToString("s").Replace('T', ' '), caller, msg));
						writer.Flush();
						writer.Close();
						writer.Dispose();
					}
					catch(Exception )
					{
					}
				}
			}
		}
	}
}
