// Stand-in for a client's API server, which these machines lack: it serves the three calls that
// DataAccess makes, from a data folder that holds the package files and packages.txt, one package
// a line: "package id;destination type;destination;file name". Posted sending events are appended
// to events.txt in the same folder, one request a line, and printed.
// Usage: ApiServer.exe http://127.0.0.1:5080/ DATA_FOLDER
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Sending.Entities;

namespace ApiServer
{
    public class ApiServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataDir;

        public ApiServer(string prefix, string dataDir)
        {
            _listener.Prefixes.Add(prefix);
            _dataDir = dataDir;
        }

        public static void Main(string[] args)
        {
            new ApiServer(args[0], args[1]).Start();
            Console.WriteLine("API server listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[][] packages = File.ReadAllLines(Path.Combine(_dataDir, "packages.txt"))
                .Where(t => t.Trim() != "").Select(t => t.Split(';')).ToArray();
            string eventsFile = Path.Combine(_dataDir, "events.txt");
            object result;
            switch (request.Url.AbsolutePath)
            {
                case "/api/sending/items":
                    long[] delivered = !File.Exists(eventsFile) ? new long[0] : File.ReadAllLines(eventsFile)
                        .Select(JsonConvert.DeserializeObject<AddSendingEventsRequest>)
                        .Where(t => t.Events.Any(e => e.SendStatus == SendingStatus.Delivered))
                        .Select(t => t.PackageId).ToArray();
                    result = packages.Select(t => new SendingItem
                        {
                            PackageId = long.Parse(t[0]),
                            DestinationType = (DestinationTypes)Enum.Parse(typeof(DestinationTypes), t[1], true),
                            Destination = t[2]
                        })
                        .Where(t => t.DestinationType.ToString() == request.QueryString["destinationType"]
                                    && !delivered.Contains(t.PackageId))
                        .ToArray();
                    break;
                case "/api/sending/file":
                    string[] package = packages.FirstOrDefault(t => t[0] == request.QueryString["packageId"]);
                    if (package == null)
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    result = new { FileName = package[3], FileData = File.ReadAllBytes(Path.Combine(_dataDir, package[3])) };
                    break;
                case "/api/sending/events":
                    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    string line = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<AddSendingEventsRequest>(body));
                    File.AppendAllText(eventsFile, line + Environment.NewLine);
                    Console.WriteLine("Events: " + line);
                    result = true;
                    break;
                default:
                    response.StatusCode = 404;
                    return;
            }
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
            response.ContentType = "application/json";
            response.OutputStream.Write(json, 0, json.Length);
        }
    }
}
