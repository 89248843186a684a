using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SPTool.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on the port that stubs/farm.xml names, and runs the program as a
    /// process, the way a user runs it, on a farm description.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Static initializers run in textual order, so Root must come before Farm and Script,
        /// which are built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Farm = Path.Combine(Root, "stubs", "farm.xml");
        public static readonly string Script = Path.Combine(Root, "stubs", "SqlServer", "server.sql");
        readonly Process server;

        public StandIns()
        {
            server = StartServer(Port(File.ReadAllText(Farm)), Script);
        }

        public void Dispose()
        {
            Stop(server);
        }

        public static int Port(string farmXml) => int.Parse(Regex.Match(farmXml, @"address=""127\.0\.0\.1,(\d+)""").Groups[1].Value);

        public static Process StartServer(int port, string script)
        {
            Process process = Process.Start(new ProcessStartInfo("dotnet", new[] { Binary("stubs/SqlServer", "SqlServer"), port.ToString(), script }) { RedirectStandardOutput = true });
            // The server counts as ready once a TCP connect succeeds; the probe connection is
            // closed at once. Up to 100 tries 100 ms apart give it about ten seconds.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return process;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The SQL Server stand-in did not start on port " + port);
        }

        public static void Stop(Process process)
        {
            // Waiting for exit after Kill ensures the port is released before another server may
            // bind it.
            process.Kill();
            process.WaitForExit();
        }

        /// <summary>Runs SPTool with the arguments, typing the input; returns its exit code and everything it printed.</summary>
        public static (int Exit, string Output) Run(string farm, string input, string workingDirectory, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { Binary("src/SPTool", "SPTool") }.Concat(args))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Root
            };
            // The farm description to load is passed through the SPFARM environment variable
            // instead of an argument.
            start.Environment["SPFARM"] = farm;
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing standard input gives the program end-of-input after the typed text,
                // instead of leaving it waiting for more.
                process.StandardInput.Close();
                // Standard error is drained asynchronously while standard output is read to the
                // end. This keeps either pipe from filling and stalling the child.
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "SPTool did not finish");
                // Error text is appended after normal output, so assertions can match messages
                // from either stream.
                return (process.ExitCode, output + error.Result);
            }
        }

        public static (int Exit, string Output) Run(params string[] args) => Run(Farm, "", null, args);

        /// <summary>The number of spaces before the line that ends with the text.</summary>
        public static int Indent(string output, string text)
        {
            // Single throws if no line, or more than one, ends with the text. TrimEnd ignores
            // trailing spaces and carriage returns. For example, "   Item Name : X" gives 3.
            string line = output.Split('\n').Single(l => l.TrimEnd().EndsWith(text));
            return line.Length - line.TrimStart(' ').Length;
        }

        static string Binary(string project, string name)
        {
            // Built beside the tests by their project references, in the same configuration.
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            // For tests running from bin/Debug/net10.0, this gives
            // <root>/<project>/bin/Debug/net10.0/<name>.dll.
            return Path.Combine(Root, project, "bin", configuration, "net10.0", name + ".dll");
        }

        static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The root is the nearest ancestor folder containing stubs/farm.xml.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "farm.xml")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
