/*
 * Starts the built program under Mono in a private temporary folder and drives its local HTTP
 * server for the tests. The constructor copies the build, points STANDIN_MACHINE at a fresh
 * machine folder, starts the process and polls the port until something answers. Send and its Json
 * and Post wrappers then issue requests, SetWmi rewrites wmi.json between them, and Dispose kills
 * the process and deletes the folder. Parallel tests are turned off for the whole assembly because
 * every App waits on the same default port and fails if that port is already held.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalmeTix.Tests
{
    /// <summary>
    /// Runs the built ZalmeTix.exe under Mono as the README's start command does, on its own copy
    /// of the build output and its own stand-in machine, and ends it by its process id.
    /// </summary>
    sealed class App : IDisposable
    {
        /// <summary>
        /// Reads an AssemblyMetadata value built into the test assembly, such as ProgramDir or
        /// StubsDir; First throws when the key is absent, so the test fails during setup.
        /// </summary>
        static string Meta(string key) =>
            typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

        public readonly string Dir, Machine, Data;
        public readonly int Port;
        readonly Process process;
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// wmi is the machine's wmi.json as an object; config, when given, is written before the
        /// start; home replaces HOME for the program.
        /// </summary>
        public App(object wmi = null, string config = null, int port = 47500, string home = null)
        {
            Dir = Directory.CreateTempSubdirectory("zalmetix-").FullName;
            string exeDir = Path.Combine(Dir, "app"), built = Meta("ProgramDir");
            Directory.CreateDirectory(exeDir);
            // The build output without any data folder that a start there left.
            foreach (string f in Directory.GetFiles(built)) File.Copy(f, Path.Combine(exeDir, Path.GetFileName(f)));
            Data = Path.Combine(exeDir, "ZalmeTix");
            // From the data folder only the ui subtree is copied, with its relative paths kept, so
            // each App starts with no config, session, records or reports from earlier runs.
            foreach (string f in Directory.GetFiles(Path.Combine(built, "ZalmeTix", "ui"), "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Data, "ui", Path.GetRelativePath(Path.Combine(built, "ZalmeTix", "ui"), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // config.json is written before the process starts, so the program finds it on its
            // first read.
            if (config != null) File.WriteAllText(Path.Combine(Data, "config.json"), config);
            Machine = Path.Combine(Dir, "machine");
            Directory.CreateDirectory(Machine);
            if (wmi != null) SetWmi(wmi);

            var psi = new ProcessStartInfo("mono", "ZalmeTix.exe") { WorkingDirectory = exeDir, UseShellExecute = false };
            // MONO_IOMAP=all lets Mono resolve Windows-style paths, with backslashes and differing
            // letter case, on this file system.
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment["LANG"] = "C.UTF-8";
            // Putting StubsDir/bin first makes commands found there win over system commands of
            // the same name.
            psi.Environment["PATH"] = Path.Combine(Meta("StubsDir"), "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.Environment["STANDIN_MACHINE"] = Machine;
            if (home != null) psi.Environment["HOME"] = home;
            Port = port;
            // Nothing passes the port to the program; Port only tells the tests where to look, so
            // any listener already there would answer instead of the program.
            Assert.False(Listening(), "port " + port + " is held by another program");
            process = Process.Start(psi);
            // Polls every 200 ms; the test fails if the process has ended or if 60 seconds pass
            // with no listener.
            for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(200))
            {
                Assert.False(process.HasExited, "ZalmeTix.exe ended at start");
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60), "no listener on port " + port);
                if (Listening()) break;
            }
        }

        bool Listening()
        {
            // A TCP connect that completes counts as listening; a refused connect throws
            // SocketException and counts as not listening.
            try { using (new TcpClient("127.0.0.1", Port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// The WMI layer the program uses reads wmi.json again on every query, so a rewrite takes
        /// effect on the next request without a restart.
        /// </summary>
        public void SetWmi(object wmi) => File.WriteAllText(Path.Combine(Machine, "wmi.json"), JsonSerializer.Serialize(wmi));

        public (int Status, string Body, string Type) Send(string method, string path, string body = null, string origin = null)
        {
            var req = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + Port + path);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (origin != null) req.Headers.Add("Origin", origin);
            // Uses the synchronous HttpClient call and returns any status without checking it;
            // Type is null when the answer has no content type.
            using (var res = http.Send(req))
                return ((int)res.StatusCode, res.Content.ReadAsStringAsync().Result, res.Content.Headers.ContentType?.ToString());
        }

        /// <summary>
        /// The JSON answer of a GET that must succeed.
        /// </summary>
        public JsonNode Json(string path)
        {
            var r = Send("GET", path);
            Assert.Equal(200, r.Status);
            return JsonNode.Parse(r.Body);
        }

        public JsonNode Post(string path, string body)
        {
            var r = Send("POST", path, body);
            Assert.Equal(200, r.Status);
            return JsonNode.Parse(r.Body);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process is already gone, and that is
            // ignored; a folder still in use is left in place rather than failing the test.
            try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
            http.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
