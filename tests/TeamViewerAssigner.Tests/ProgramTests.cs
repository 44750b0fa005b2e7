/*
 * Runs the built assigner under mono against an XOR-encoded parameters file and checks its exit
 * code, its standard output and the log it writes. Each test gets its own temporary directory,
 * which holds the parameters file and, because Run points TMPDIR there, the log that ReadLog
 * reads. In the passing cases the assertions expect the program at StandIn to print each argument
 * it receives on its own line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using Xunit;

namespace TeamViewerAssigner.Tests
{
    /// <summary>
    /// Runs the built TeamViewerAssigner.exe under mono, as the Connect side starts it
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Marker values for RefusesBadInput: NoArgument starts the program with no argument at
        /// all, and NoFile passes ParametersFile without ever writing it.
        /// </summary>
        const string NoArgument = "<no argument>";
        const string NoFile = "<no file>";
        const string Token = "1234567-SecretToken";
        const string User = "Jane Doe";
        const string Password = "c2MvfbZ8LFArce==";

        static readonly string Root = FindRoot();
        static readonly string StandIn = Path.Combine(Root, "stubs", "TeamViewer");
        // bin/<Configuration>/net10.0/ of the tests names the program's configuration too
        static readonly string Program = Path.Combine(Root, "src", "TeamViewerAssigner", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48", "TeamViewerAssigner.exe");

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh directory, and
        /// Dispose removes it.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("tva-").FullName;
        string ParametersFile => Path.Combine(dir, "params.bin");

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void AssignsWithEveryOption()
        {
            // The address and port are expected to merge into one "proxy.local:3128" argument, and
            // reassign true to add --reassign.
            WriteParameters($"{{\"teamViewerPath\":\"{StandIn}\",\"apiToken\":\"{Token}\",\"reassign\":true,\"proxyAddress\":\"proxy.local\",\"proxyPort\":3128,\"proxyUser\":\"{User}\",\"proxyPasswordBase64\":\"{Password}\"}}");

            var (exitCode, output) = Run(ParametersFile);

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "assign", "--api-token", Token, "--reassign", "--proxy", "proxy.local:3128", "--proxy-user", User, "--proxy-pw-base64", Password }, Lines(output));
            // The program must delete the parameters file after reading it, and must keep the
            // token, user and password out of the log.
            Assert.False(File.Exists(ParametersFile));
            string log = ReadLog();
            Assert.Contains("TeamViewer assignment completed successfully", log);
            Assert.DoesNotContain(Token, log);
            Assert.DoesNotContain(User, log);
            Assert.DoesNotContain(Password, log);
        }

        [Fact]
        public void LeavesOutReassignFalseAndProxyWithoutPort()
        {
            // A reassign given as the string "false" and a proxy address with no port must both
            // add no arguments.
            WriteParameters($"{{\"teamViewerPath\":\"{StandIn}\",\"apiToken\":\"{Token}\",\"reassign\":\"false\",\"proxyAddress\":\"proxy.local\"}}");

            var (exitCode, output) = Run(ParametersFile);

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "assign", "--api-token", Token }, Lines(output));
        }

        [Theory]
        [InlineData(NoArgument, 1, "Usage: TeamViewerAssigner.exe <parameters_file_path>")]
        [InlineData(NoFile, 1, "Parameters file not found")]
        [InlineData("not json", 3, "Invalid JSON parameters format")]
        [InlineData("{\"apiToken\":\"t\"}", 3, "Missing required parameter: teamViewerPath")]
        [InlineData("{\"teamViewerPath\":\"/nonexistent/TeamViewer\",\"apiToken\":\"t\"}", 4, "TeamViewer not found at: /nonexistent/TeamViewer")]
        [InlineData("{\"teamViewerPath\":\"STAND_IN\"}", 3, "Missing required parameter: apiToken")]
        public void RefusesBadInput(string parameters, int expectedExitCode, string expectedMessage)
        {
            if (parameters != NoArgument && parameters != NoFile)
                WriteParameters(parameters.Replace("STAND_IN", StandIn));

            // In the NoFile case the path is still passed, but nothing was written to it.
            var (exitCode, output) = parameters == NoArgument ? Run() : Run(ParametersFile);

            Assert.Equal(expectedExitCode, exitCode);
            Assert.Contains(expectedMessage, output);
            Assert.False(File.Exists(ParametersFile));
        }

        [Fact]
        public void ReturnsTeamViewersOwnExitCode()
        {
            string teamViewer = Path.Combine(dir, "TeamViewer");
            // A shell script that only exits with 7, made readable and executable for its owner,
            // so the assigner's exit code can be checked against it.
            File.WriteAllText(teamViewer, "#!/bin/sh\nexit 7\n");
            File.SetUnixFileMode(teamViewer, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            WriteParameters($"{{\"teamViewerPath\":\"{teamViewer}\",\"apiToken\":\"{Token}\"}}");

            var (exitCode, _) = Run(ParametersFile);

            Assert.Equal(7, exitCode);
            Assert.Contains("non-zero exit code: 7", ReadLog());
        }

        void WriteParameters(string json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            byte[] key = Encoding.UTF8.GetBytes("XOR_KEY_PLACEHOLDER");
            // Each byte is XORed with the key byte at i % key.Length, so the key repeats; with a
            // 4-byte key, data byte 5 uses key byte 1.
            for (int i = 0; i < data.Length; i++)
                data[i] ^= key[i % key.Length];
            File.WriteAllBytes(ParametersFile, data);
        }

        (int ExitCode, string Output) Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Program);
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // Redirecting TMPDIR makes the program write its log inside this test's directory.
            start.Environment["TMPDIR"] = dir;
            using var process = Process.Start(start)!;
            // Output is read to the end before WaitForExit, so a full pipe buffer cannot stall the
            // child while the test waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>
        /// Empty entries are removed, so the trailing newline adds no empty last element.
        /// </summary>
        static string[] Lines(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Assert.Single fails the test if no matching log exists, or more than one does.
        /// </summary>
        string ReadLog() => File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "OblerelConnect_*_TeamViewerAssigner.log")));

        static string FindRoot()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries until it reaches a directory that contains a stubs
            // folder.
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
                root = root.Parent!;
            return root.FullName;
        }
    }
}
