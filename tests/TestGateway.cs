using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LibreViewTests
{
    /// <summary>
    /// Runs the device-driver program as its users do, against the web side stand-in, in a folder of
    /// its own for the files the run reads and writes.
    /// </summary>
    internal sealed class TestGateway : IDisposable
    {
        public const string Token = "TOKEN";

        private readonly WebSide.WebSide _webSide;

        public TestGateway()
        {
            Folder = Path.Combine(Path.GetTempPath(), "ldd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _webSide = new WebSide.WebSide(Port, Token, Path.Combine(Folder, "uploads"));
        }

        public string Folder { get; }
        public int Port { get; }

        /// <summary>
        /// Where the program runs from: the test's own output, or a copy whose settings a test changed.
        /// </summary>
        public string ProgramFolder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        public string Arguments(string uploadType, string more = null) =>
            $"{uploadType},userToken:{Token},servicesEndpoint:http://127.0.0.1:{Port}/upload,domain:test," +
            $"connectionEndpoint:ws://127.0.0.1:{Port}/ws,signalrEndpoint:http://127.0.0.1:{Port}/signalr,connectionId:C1" +
            (more == null ? "" : "," + more);

        public string WriteFile(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Runs the program with one argument string and the given environment; returns the exit
        /// code and what it wrote to standard error.
        /// </summary>
        public (int ExitCode, string Errors) Run(string arguments, params (string Name, string Value)[] environment)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(ProgramFolder, "LibreViewDeviceDrivers.exe")}\" \"{arguments}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Folder;
            foreach (var (name, value) in environment)
                start.EnvironmentVariables[name] = value;

            using (Process process = Process.Start(start))
            {
                process.OutputDataReceived += (sender, e) => { };
                process.BeginOutputReadLine();
                string errors = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "the program did not end");
                return (process.ExitCode, errors);
            }
        }

        /// <summary>
        /// Waits for the web side to print a line from the route that holds the text.
        /// </summary>
        public string Message(string route, string text)
        {
            for (int i = 0; i < 50; i++)
            {
                lock (_webSide.Messages)
                {
                    string line = _webSide.Messages.FirstOrDefault(m => m.StartsWith($"[{route}]") && m.Contains(text));
                    if (line != null)
                        return line;
                }

                Thread.Sleep(100);
            }

            return null;
        }

        /// <summary>
        /// The uploads the web side stored, in order.
        /// </summary>
        public List<JObject> Uploads() =>
            Directory.GetFiles(Path.Combine(Folder, "uploads")).OrderBy(f => f.Length).ThenBy(f => f)
                .Select(f => JObject.Parse(File.ReadAllText(f))).ToList();

        /// <summary>
        /// A copy of the program whose search timeout is the given number of minutes.
        /// </summary>
        public void UseSearchTimeout(int minutes)
        {
            ProgramFolder = Path.Combine(Folder, "program");
            Directory.CreateDirectory(ProgramFolder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(ProgramFolder, Path.GetFileName(file)));
            string config = Path.Combine(ProgramFolder, "LibreViewDeviceDrivers.exe.config");
            File.WriteAllText(config, File.ReadAllText(config)
                .Replace("key=\"DataExtractionTimeoutMinutes\" value=\"5\"", $"key=\"DataExtractionTimeoutMinutes\" value=\"{minutes}\""));
        }

        public void Dispose()
        {
            _webSide.Dispose();
        }
    }
}
