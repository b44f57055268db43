/*
 * Sets up one isolated temporary folder per test and gives the tests helpers around it. The
 * helpers write settings and executable scripts and create the agent in-process through Program or
 * as a child process. Others send commands and poll for conditions. Settings start from the
 * settings.json beside the test binaries, with paths redirected into the folder and uploads off
 * unless a test changes them. Dispose kills every process whose command line mentions the folder,
 * then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Agent.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests start real processes found by name, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// They read /proc and run shell scripts.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace Agent.Tests
{
    /// <summary>
    /// One test's temporary folder: a builds folder laid out like a real build, a config root with
    /// settings.json and a folder the SFTP user may write. Dispose ends every process started from it.
    /// </summary>
    public sealed class TestRoot : IDisposable
    {
        public const string Loop = "while :; do sleep 1; done";

        /// <summary>
        /// A new GUID per instance keeps each run's folder apart and makes Root a unique marker to
        /// search for in command lines.
        /// </summary>
        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"))).FullName;

        public string BuildsPath => Path.Combine(Root, "Builds");

        public string GameFolder => Path.Combine(BuildsPath, "App", "Main", "WindowsNoEditor");

        public string ConfigRoot => Path.Combine(Root, "config");

        public string FtpPath => Path.Combine(Root, "ftp");

        public TestRoot()
        {
            Directory.CreateDirectory(GameFolder);
            Directory.CreateDirectory(ConfigRoot);
            // 0x1FF is mode 777, so any user, including the SFTP user, may write there.
            File.SetUnixFileMode(Directory.CreateDirectory(FtpPath).FullName, (UnixFileMode)0x1FF);
        }

        public Program CreateProgram(Action<JObject> change = null)
        {
            WriteSettings(ConfigRoot, change);
            return new Program(ConfigRoot);
        }

        /// <summary>
        /// Starts the built agent from a copy of its folder, with stubs/bin first on PATH.
        /// </summary>
        public Process StartAgent(Action<JObject> change)
        {
            var agentFolder = Directory.CreateDirectory(Path.Combine(Root, "agent")).FullName;
            // The whole output folder is copied so the child agent, whose config root is its own
            // folder, reads the settings.json written beside it.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(agentFolder, Path.GetFileName(file)));
            WriteSettings(agentFolder, change);

            var repository = AppContext.BaseDirectory;
            // Walks up the parent folders until one contains a stubs folder.
            while (!Directory.Exists(Path.Combine(repository, "stubs")))
                repository = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(repository));
            var startInfo = new ProcessStartInfo(Path.Combine(agentFolder, "Agent")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            // Putting stubs/bin first on PATH makes commands the agent runs, such as shutdown,
            // resolve to the stubs.
            startInfo.Environment["PATH"] = Path.Combine(repository, "stubs", "bin") + ":" + startInfo.Environment["PATH"];
            return Process.Start(startInfo);
        }

        public static string ReadLine(Process agent)
        {
            var line = agent.StandardOutput.ReadLineAsync();
            // Fails the test after 30 seconds without a line instead of blocking forever.
            Assert.True(line.Wait(TimeSpan.FromSeconds(30)), "the agent did not answer");
            return line.Result;
        }

        public static T Ask<T>(Process agent, string command)
        {
            agent.StandardInput.WriteLine(command);
            return JsonConvert.DeserializeObject<T>(ReadLine(agent));
        }

        private void WriteSettings(string folder, Action<JObject> change)
        {
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
            settings["BuildsPath"] = BuildsPath;
            settings["SteamVRServerPath"] = Path.Combine(BuildsPath, "vrserver");
            settings["EnableFtpLogs"] = false;
            settings["FtpLogsPath"] = FtpPath;
            settings["DelayBeforeRemoveLogArchiveInSeconds"] = 0;
            // The change callback runs after the defaults, so a test's values override them.
            change?.Invoke(settings);
            File.WriteAllText(Path.Combine(folder, "settings.json"), settings.ToString());
        }

        public string WriteScript(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // 0x1ED is mode 755: the owner may write, and everyone may read and run.
            File.SetUnixFileMode(path, (UnixFileMode)0x1ED);
            return path;
        }

        public string WriteGame(string exeName, string body) => WriteScript(Path.Combine(GameFolder, exeName), body);

        /// <summary>
        /// Name defaults to Game. The other fields feed the upload folder and archive names that
        /// the log tests check.
        /// </summary>
        public ProcessDescriptor Descriptor(string path, string name = "Game") => new ProcessDescriptor()
        {
            Name = name,
            AppName = "App",
            Path = path,
            Args = "-vr",
            AppVersion = "1.2",
            PlaygroundId = 7,
            PlaygroundName = "Arena",
            SessionStarted = DateTime.Now,
            SessionType = "Tournament"
        };

        public static StartProcessResult Execute(Program program, string command) =>
            JsonConvert.DeserializeObject<StartProcessResult>(program.Execute(command));

        public static StartProcessResult Start(Program program, ProcessDescriptor pd) =>
            Execute(program, "start " + JsonConvert.SerializeObject(pd));

        public static bool Runs(string processName) => Process.GetProcessesByName(processName).Length > 0;

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            // Polls every 200 ms and fails the test once the deadline passes with the condition
            // still false.
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // Matching Root in the command line kills only processes started from this
                    // test's folder; processes that end meanwhile throw and are skipped.
                    if (File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(Root))
                        process.Kill();
                }
                catch (Exception)
                {
                    // ended meanwhile
                }
            }
            Directory.Delete(Root, true);
        }
    }
}
