/*
 * Shared helpers for the end-to-end tests. An Installation copies the built programs from the
 * repository's bin folder into a fresh temporary folder and runs either the diagnostics tool or
 * the service from there through the dotnet host. A Recorder stands in for the HTTP endpoint, and
 * LocalConfig's Endpoint can be set to its Url so the service's requests are captured.
 * SeededDirectory reads and edits entries in the local LDAP directory. Test parallelization is
 * turned off for the whole assembly, so these runs do not overlap on the shared directory or
 * ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElveTo.Tests
{
    /// <summary>
    /// The built programs from ../bin, copied to a folder of their own with the given config.json
    /// (none keeps the shipped one).
    /// </summary>
    class Installation
    {
        /// <summary>
        /// Found once per run by walking up from the test binaries to the folder holding
        /// ElveTo.slnx; bin, stubs and the service project are all resolved from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A new GUID per instance gives every Installation its own folder, so tests cannot see
        /// each other's config or State files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "elveto-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Every file under bin is copied, keeping its relative path, before the config is written,
        /// so a given config replaces the shipped config.json rather than being overwritten by it.
        /// </summary>
        public Installation(JObject config = null)
        {
            var bin = Path.Combine(Root, "bin");
            foreach (var file in Directory.GetFiles(bin, "*", System.IO.SearchOption.AllDirectories))
            {
                var copy = Path.Combine(Folder, Path.GetRelativePath(bin, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            if (config != null)
                WriteConfig(config.ToString());
        }

        /// <summary>
        /// The stub config is parsed afresh on each call, so a caller can change the returned
        /// object and a second call still gives the unmodified values to compare against.
        /// </summary>
        public static JObject LocalConfig(string endpoint = "http://localhost:1/sync/")
        {
            var config = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "ad", "config.json")));
            config["Endpoint"] = endpoint;
            config["Interval"] = 1;
            return config;
        }

        public void WriteConfig(string text) => File.WriteAllText(Path.Combine(Folder, "config.json"), text);

        /// <summary>
        /// Joins Folder, State, local and the given parts; for example, StatePath("a.json") gives
        /// &lt;Folder&gt;/State/local/a.json.
        /// </summary>
        public string StatePath(params string[] parts) => Path.Combine(new[] { Folder, "State", "local" }.Concat(parts).ToArray());

        /// <summary>Runs the tool with the given arguments and input; its output.</summary>
        public string Tool(string input, params string[] args)
        {
            var process = Start("ElveTo.ActiveDirectory.ForwardingService.DiagnosticsTool.dll", args);
            // The input is written in full and then closed, so the tool reads exactly this text
            // followed by end of file.
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            // Both streams are read asynchronously before waiting, so neither pipe can fill and
            // stall the tool while the other is read; the result is all of stdout followed by all
            // of stderr, not interleaved.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000), "the tool did not end");
            return output.Result + error.Result;
        }

        /// <summary>Runs the service until done says so (or a timeout), then stops it with SIGINT.</summary>
        public (string Output, int ExitCode) Service(Func<string, bool> done)
        {
            var process = Start("ElveTo.ActiveDirectory.ForwardingService.dll");
            var output = new System.Text.StringBuilder();
            // Output events arrive on other threads, so both handlers append under a lock on the
            // same builder that Text reads under.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var timeout = DateTime.Now.AddSeconds(30);
            // done sees the whole output so far and is polled every 100 ms for up to 30 seconds;
            // on timeout the service is stopped anyway and the caller's assertions decide.
            while (DateTime.Now < timeout && !done(Text(output)))
                Thread.Sleep(100);
            // The short pause lets output that follows the awaited line arrive before the stop
            // signal.
            Thread.Sleep(300);
            kill(process.Id, 2);
            Assert.True(process.WaitForExit(30000), "the service did not stop");
            // The timed wait only bounds shutdown; the parameterless wait also lets the
            // asynchronous output handlers finish, so the returned text includes the last lines.
            process.WaitForExit();
            return (Text(output), process.ExitCode);
        }

        static string Text(System.Text.StringBuilder output)
        {
            lock (output)
                return output.ToString();
        }

        Process Start(string program, params string[] args)
        {
            // The dll runs through the dotnet host with Folder as working directory, so relative
            // paths resolve inside the installation; ArgumentList passes each argument without
            // quoting rules.
            var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(Path.Combine(Folder, program));
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);
            return Process.Start(startInfo);
        }

        /// <summary>
        /// The libc kill call sends a real signal, so stopping the service this way needs a libc
        /// platform such as Linux.
        /// </summary>
        [DllImport("libc")]
        static extern int kill(int pid, int signal);

        static string FindRoot()
        {
            var folder = AppContext.BaseDirectory;
            // Each pass moves one folder up until the solution file is found.
            while (!File.Exists(Path.Combine(folder, "ElveTo.slnx")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }

    /// <summary>The ElveTo endpoint as the tests see it: records each request and answers with Status.</summary>
    class Recorder : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly List<(string Path, JObject Data)> _requests = new List<(string, JObject)>();
        public HttpStatusCode Status = HttpStatusCode.NoContent;

        public Recorder()
        {
            // Binding to port 0 lets the OS choose a free port; it is released straight away and
            // reused in the HttpListener prefix.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            Url = $"http://localhost:{((IPEndPoint) socket.LocalEndpoint).Port}/sync/";
            socket.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The background thread handles one request at a time; closing the listener makes
            // GetContext throw HttpListenerException, which is swallowed, and the IsListening
            // check then ends the loop.
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        using (var reader = new StreamReader(context.Request.InputStream))
                        {
                            lock (_requests)
                                _requests.Add((context.Request.Url.AbsolutePath, (JObject) JObject.Parse(reader.ReadToEnd())["data"]));
                        }
                        context.Response.StatusCode = (int) Status;
                        context.Response.Close();
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public List<JObject> Requests(string type)
        {
            // Heartbeats are matched by URL path and every other type by data.type; the list made
            // by ToList can be used after the lock is released.
            lock (_requests)
                return _requests.Where(request => type == "heartbeat" ? request.Path.EndsWith("/heartbeat") : (string) request.Data["type"] == type).Select(request => request.Data).ToList();
        }

        public void Clear()
        {
            lock (_requests)
                _requests.Clear();
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>The seeded Samba directory (stubs/ad).</summary>
    static class SeededDirectory
    {
        public const string Username = "Administrator@elveto.test";
        public const string Password = "Elveto-Passw0rd";

        /// <summary>
        /// Binds to one entry under OU=ElveTo with the administrator account; the caller disposes
        /// it.
        /// </summary>
        public static DirectoryEntry Person(string commonName) =>
            new DirectoryEntry($"LDAP://localhost/CN={commonName},OU=ElveTo,DC=elveto,DC=test", Username, Password);

        public static void Replace(string commonName, string attribute, string value)
        {
            // Uses LDAP v3 on port 389 with a simple bind, replacing every value of the attribute
            // with the single given value.
            using (var connection = new LdapConnection(new LdapDirectoryIdentifier("localhost", 389), new NetworkCredential(Username, Password), AuthType.Basic))
            {
                connection.SessionOptions.ProtocolVersion = 3;
                connection.SendRequest(new ModifyRequest($"CN={commonName},OU=ElveTo,DC=elveto,DC=test", DirectoryAttributeOperation.Replace, attribute, value));
            }
        }
    }
}
