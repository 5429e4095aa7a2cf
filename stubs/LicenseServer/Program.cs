// STAND-IN: not the real licence server. A local replacement on 127.0.0.1 so the add-in's
// activation can be tried; it issues no licence and ALWAYS refuses, answering
// HTTP 4xx with {"error": "<reason>"}. Usage: mono LicenseServer.exe <port>
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace LicenseServerStandIn
{
    /// <summary>
    /// Start handles requests one at a time on a background thread until the caller closes the
    /// listener it returns. Refuse answers a request that is not POST with 405, an unreadable JSON
    /// body or a blank key with 400, and any other key with 403, each time with a JSON error body.
    /// Main only checks the port argument and then sleeps forever.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: LicenseServer.exe <port>");
                return 2;
            }
            Start(port);
            Console.WriteLine("Licence server stand-in (always refuses) on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Listens on 127.0.0.1:port in the background until the listener is closed.</summary>
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Refuse(context); }
                    catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Refuse(HttpListenerContext context)
        {
            int status;
            string reason;
            if (context.Request.HttpMethod != "POST")
            {
                status = 405;
                reason = "Only POST is accepted";
            }
            else
            {
                Request request = null;
                try { request = (Request)new DataContractJsonSerializer(typeof(Request)).ReadObject(context.Request.InputStream); }
                catch (Exception) { }
                if (request == null) { status = 400; reason = "Malformed request"; }
                else if (string.IsNullOrWhiteSpace(request.Key)) { status = 400; reason = "Licence key is required"; }
                else { status = 403; reason = "Unknown licence key"; }
                Console.WriteLine("Refused " + (request?.Key ?? "?") + " for " + (request?.MachineId ?? "?") + ": " + reason);
            }

            byte[] body;
            using (var memory = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Answer)).WriteObject(memory, new Answer { Error = reason });
                body = memory.ToArray();
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        [DataContract]
        private sealed class Request
        {
            [DataMember(Name = "key")] public string Key { get; set; }
            [DataMember(Name = "machineId")] public string MachineId { get; set; }
        }

        [DataContract]
        private sealed class Answer
        {
            [DataMember(Name = "error")] public string Error { get; set; }
        }
    }
}
