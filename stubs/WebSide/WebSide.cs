// Stand-in for the cloud service's web side, which is not rebuilt here: the web page's status channel
// and the upload endpoint, on 127.0.0.1 only.
//     mono WebSide.exe <port> <userToken> <uploadFolder>
// Websocket messages come in at ws://127.0.0.1:<port>/ws, long-poll messages as posts to /signalr,
// uploads as posts to /upload. It prints each message it gets; it refuses an upload whose bearer token
// is not the one it was started with (401) or that is no upload payload (400), and stores each upload
// it accepts in the folder as upload-N.json. It reads each websocket connection's frames in order, so a
// message that comes just before the close is printed too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebSide
{
    public class WebSide : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _token;
        private readonly string _uploadFolder;
        private int _uploads;

        public WebSide(int port, string token, string uploadFolder)
        {
            _token = token;
            _uploadFolder = uploadFolder;
            Directory.CreateDirectory(uploadFolder);

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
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
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// One HTTP request: a websocket upgrade for the status channel, or a post.
        /// </summary>
        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    string path = ReadLine(stream).Split(' ')[1];
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line = ReadLine(stream); line != ""; line = ReadLine(stream))
                        headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();

                    if (path == "/ws" && headers.TryGetValue("Sec-WebSocket-Key", out string key))
                    {
                        StatusChannel(stream, key);
                        return;
                    }

                    if (headers.ContainsKey("Expect"))
                        Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    headers.TryGetValue("Content-Length", out string length);
                    headers.TryGetValue("Authorization", out string authorization);
                    string body = Encoding.UTF8.GetString(ReadBytes(stream, int.Parse(length ?? "0")));
                    int status = Post(path, authorization, body);
                    Write(stream, Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException)
            {
                // The client went away.
            }
        }

        /// <summary>
        /// Accepts the websocket and prints each text message, until the client closes it.
        /// </summary>
        private void StatusChannel(NetworkStream stream, string key)
        {
            string accept;
            using (SHA1 sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\n\r\n"));

            var message = new List<byte>();
            while (true)
            {
                byte[] head = ReadBytes(stream, 2);
                int opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                if (length >= 126)
                {
                    byte[] extended = ReadBytes(stream, length == 126 ? 2 : 8);
                    length = 0;
                    foreach (byte b in extended)
                        length = (length << 8) | b;
                }

                byte[] mask = (head[1] & 0x80) != 0 ? ReadBytes(stream, 4) : new byte[4];
                byte[] data = ReadBytes(stream, (int)length);
                for (int i = 0; i < data.Length; i++)
                    data[i] ^= mask[i % 4];

                switch (opcode)
                {
                    case 0x8:
                        // The close is answered with the client's own status, and the connection ends.
                        Write(stream, Frame(0x8, data));
                        return;
                    case 0x9:
                        Write(stream, Frame(0xA, data));
                        break;
                    case 0x0:
                    case 0x1:
                        message.AddRange(data);
                        if ((head[0] & 0x80) != 0)
                        {
                            Print("websocket", Encoding.UTF8.GetString(message.ToArray()));
                            message.Clear();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// An unmasked frame from the server; control frames carry at most 125 bytes.
        /// </summary>
        private static byte[] Frame(int opcode, byte[] data)
        {
            var frame = new List<byte> { (byte)(0x80 | opcode), (byte)data.Length };
            frame.AddRange(data);
            return frame.ToArray();
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int c = stream.ReadByte(); c != '\n'; c = stream.ReadByte())
            {
                if (c < 0)
                    throw new IOException("the connection ended");
                if (c != '\r')
                    line.Append((char)c);
            }

            return line.ToString();
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(bytes, read, count - read)) == 0)
                    throw new IOException("the connection ended");
            return bytes;
        }

        private static void Write(Stream stream, byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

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

            JObject upload = null;
            try
            {
                upload = JObject.Parse(body);
            }
            catch (JsonReaderException)
            {
            }

            if (upload?["DeviceData"]?.Type != JTokenType.String || upload["Diagnostics"]?.Type != JTokenType.Object)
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
    }
}
