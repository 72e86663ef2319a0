// Stand-in for the cloud service's web side, which is not rebuilt here: the web page's status channel
// and the upload endpoint, on 127.0.0.1 only.
//     mono WebSide.exe <port> <userToken> <uploadFolder>
// Websocket messages come in at ws://127.0.0.1:<port>/ws, long-poll messages as posts to /signalr,
// uploads as posts to /upload. It prints each message it gets; it refuses an upload whose bearer token
// is not the one it was started with (401) or that is no upload payload (400), and stores each upload
// it accepts in the folder as upload-N.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace WebSide
{
    public class WebSide : IDisposable
    {
        private readonly HttpServer _server;
        private readonly string _token;
        private readonly string _uploadFolder;
        private int _uploads;

        public WebSide(int port, string token, string uploadFolder)
        {
            _token = token;
            _uploadFolder = uploadFolder;
            Directory.CreateDirectory(uploadFolder);

            _server = new HttpServer(IPAddress.Loopback, port);
            _server.AddWebSocketService("/ws", () => new StatusChannel(this));
            _server.OnPost += (sender, e) => e.Response.StatusCode = Post(e.Request.Url.AbsolutePath,
                e.Request.Headers["Authorization"], new StreamReader(e.Request.InputStream).ReadToEnd());
            _server.Start();
        }

        /// <summary>
        /// Every line printed, in order.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();

        public static void Main(string[] args)
        {
            using (new WebSide(int.Parse(args[0]), args[1], args[2]))
            {
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private int Post(string path, string authorization, string body)
        {
            if (path == "/signalr")
            {
                Print("longpoll", body);
                return 200;
            }

            if (path != "/upload")
                return 404;

            if (authorization != "Bearer " + _token)
            {
                Print("upload", "refused: token");
                return 401;
            }

            JObject upload = JObject.Parse(body);
            if (upload["DeviceData"]?.Type != JTokenType.String || upload["Diagnostics"]?.Type != JTokenType.Object)
            {
                Print("upload", "refused: no upload payload");
                return 400;
            }

            string file = Path.Combine(_uploadFolder, $"upload-{Interlocked.Increment(ref _uploads)}.json");
            File.WriteAllText(file, body);
            Print("upload", "stored " + file);
            return 200;
        }

        private void Print(string route, string message)
        {
            string line = $"[{route}] {message}";
            lock (Messages)
                Messages.Add(line);
            Console.WriteLine(line);
        }

        private class StatusChannel : WebSocketBehavior
        {
            private readonly WebSide _webSide;

            public StatusChannel(WebSide webSide)
            {
                _webSide = webSide;
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                _webSide.Print("websocket", e.Data);
            }
        }
    }
}
