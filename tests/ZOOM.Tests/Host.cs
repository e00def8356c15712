/*
 * Helpers every test uses: temporary folders, the solution's programs run under mono with their
 * output captured, named dummy processes and scripts, and polling for background work.
 * FormListener is a small HTTP server on a loopback port; a background thread answers one
 * connection at a time and records each request. Parallel runs are turned off because the service
 * tests share the fixed ports 8000 to 8002 and the static DesktopProgram.Told queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZOOM.Tests
{
    /// <summary>
    /// What the tests share: a fresh folder each, the repository's stubs/, programs run under mono
    /// and waiting for what they do in the background.
    /// </summary>
    public static class Host
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string Stubs
        {
            get
            {
                string dir = Bin;
                // Walks up parent folders until one holds stubs; at the root GetDirectoryName
                // gives null and Path.Combine throws instead of looping.
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "stubs");
            }
        }

        public static string NewFolder()
        {
            // The GUID in "N" form is 32 hex digits, so each call gets a folder no other test
            // uses.
            string dir = Path.Combine(Path.GetTempPath(), "zoomtests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Runs a program of the solution under mono, without a display, so that a message box
        /// fails at once instead of waiting for someone to close it.
        /// </summary>
        public static string Mono(string exe, string arguments, IDictionary<string, string> environment)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = Bin;
            start.EnvironmentVariables.Remove("DISPLAY");
            // MONO_IOMAP=all asks Mono to map backslashes and letter case in paths, so the
            // programs' Windows-style paths resolve.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (KeyValuePair<string, string> pair in environment)
                start.EnvironmentVariables[pair.Key] = pair.Value;
            using (Process process = Process.Start(start))
            {
                // Output is read to its end before waiting, so a full pipe buffer cannot stall the
                // child while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), exe + " did not end");
                return output;
            }
        }

        /// <summary>
        /// A process with the given name: a copy of sleep.
        /// </summary>
        public static Process StartNamed(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            // The copy carries the given name, so a process of that name shows up and sleeps for
            // 60 seconds unless the caller ends it.
            File.Copy("/bin/sleep", path);
            return Process.Start(path, "60");
        }

        public static void MakeExecutable(string path, string script)
        {
            Write(path, script);
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        public static bool Until(Func<bool> condition)
        {
            // Checks up to 100 times with 100 ms pauses, about 10 seconds, then returns one last
            // check, so the condition may run many times and must only read state.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }

    /// <summary>
    /// A plain HTTP server on 127.0.0.1 that keeps each request's line and body and answers with a
    /// fixed reply; as a proxy it takes the requests meant for other hosts.
    /// </summary>
    public sealed class FormListener : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Requests = new List<string>();

        public FormListener(string reply)
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (TcpClient client = listener.AcceptTcpClient())
                            Answer(client.GetStream(), reply);
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        private void Answer(NetworkStream stream, string reply)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string requestLine = reader.ReadLine();
            int length = 0;
            // Headers are read up to the blank line; 15 is the length of "Content-Length:", and
            // with no such header the body is taken as empty.
            for (string header = reader.ReadLine(); !string.IsNullOrEmpty(header); header = reader.ReadLine())
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(header.Substring(15).Trim());
            char[] body = new char[length];
            for (int read = 0; read < length; )
                read += reader.Read(body, read, length - read);
            lock (Requests)
                Requests.Add(requestLine + "\n" + new string(body));
            // The reply's length serves as its byte count because ASCII gives one byte per
            // character; Connection: close matches the client being disposed after each answer.
            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n" + reply);
            stream.Write(answer, 0, answer.Length);
        }

        public string Find(string contains)
        {
            // Waits up to about 10 seconds for a matching request and fails the test otherwise,
            // then returns the first match.
            Assert.True(Host.Until(() => { lock (Requests) return Requests.Exists(r => r.Contains(contains)); }), "no request with " + contains);
            lock (Requests)
                return Requests.Find(r => r.Contains(contains));
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
