/*
 * Tests ProcessesService through Program.Execute, using shell scripts in TestRoot's builds folder
 * as game executables. They cover a start with its working folder, arguments, registration and
 * saved JSON. They also cover refusing a second session instance or a missing file, and stopping a
 * process tree while the SteamVR server survives. The rest cover restarting under the same GUID, a
 * new registry taking back saved games, and the startgame and kill commands.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.Settings;
using Newtonsoft.Json;
using Xunit;

namespace Agent.Tests
{
    public class ProcessesServiceTests
    {
        [Fact]
        public void Start_RunsGameFromItsFolderWithArgsAndRegistersIt()
        {
            using var root = new TestRoot();
            var program = root.CreateProgram();
            // The script records its working folder and arguments, so the test can see that the
            // game ran from GameFolder with "-vr".
            var game = root.WriteGame("Game-Win64-Shipping", "echo \"$PWD $*\" > started.txt\n" + TestRoot.Loop);
            var pd = root.Descriptor(game);
            pd.IsSessionInstance = true;

            var result = TestRoot.Start(program, pd);

            Assert.Equal(StartProcessError.NoError, result.Error);
            Assert.True(result.ProcessDescriptor.IsRun);
            Assert.NotEqual(Guid.Empty, result.ProcessDescriptor.GUID);
            var started = Path.Combine(root.GameFolder, "started.txt");
            // This is polled because the script writes the file after the start call has already
            // returned.
            TestRoot.WaitFor(() => File.Exists(started) && File.ReadAllText(started) == root.GameFolder + " -vr\n");
            var registered = program.ProcessesService.ByName("Game");
            Assert.Same(registered, program.ProcessesService.ByGUID(result.ProcessDescriptor.GUID));
            Assert.Equal(result.ProcessDescriptor.PID, registered.PID);
            var saved = JsonConvert.DeserializeObject<ProcessDescriptor>(File.ReadAllText(Path.Combine(root.ConfigRoot, "LastProcessResultGame.json")));
            Assert.Equal(result.ProcessDescriptor.PID, saved.PID);

            // The same descriptor, with IsSessionInstance set, is sent again while the first
            // instance is registered.
            var second = TestRoot.Start(program, pd);
            Assert.Equal(StartProcessError.CallingInternalError, second.Error);
            Assert.Contains("another session instance", second.ErrorText);

            // This descriptor points at a file that was never written.
            var missing = TestRoot.Start(program, root.Descriptor(Path.Combine(root.GameFolder, "Missing"), "Missing"));
            Assert.NotEqual(StartProcessError.NoError, missing.Error);
            Assert.False(missing.ProcessDescriptor.IsRun);
        }

        [Fact]
        public void Stop_KillsGameTreeButSparesSteamVR()
        {
            using var root = new TestRoot();
            var program = root.CreateProgram();
            var helper = root.WriteGame("Helper", TestRoot.Loop);
            var vrserver = root.WriteScript(Path.Combine(root.BuildsPath, "vrserver"), TestRoot.Loop);
            // The game starts both Helper and vrserver as its own children, which puts both in its
            // process tree.
            var game = root.WriteGame("Game-Win64-Shipping", $"{helper} &\n{vrserver} &\n{TestRoot.Loop}");
            TestRoot.Start(program, root.Descriptor(game));
            TestRoot.WaitFor(() => TestRoot.Runs("Helper") && TestRoot.Runs("vrserver"));
            // The SteamVR watcher looks for its server once a second.
            Thread.Sleep(2000);

            var result = TestRoot.Execute(program, "stop Game");

            Assert.False(result.ProcessDescriptor.IsRun);
            TestRoot.WaitFor(() => !TestRoot.Runs("Game-Win64-Shipping") && !TestRoot.Runs("Helper"));
            // vrserver is a child of the game yet survives the stop, because SteamVRProcessInfo
            // watches that path.
            Assert.True(TestRoot.Runs("vrserver"));
            Assert.Equal("[]", program.Execute("list"));
            // After the stop the name is no longer registered, so a second stop answers with the
            // dictionary's exception message.
            Assert.Equal("\"The given key 'Game' was not present in the dictionary.\"", program.Execute("stop Game"));
        }

        [Fact]
        public void Restart_RunsGameUnderNewPidWithSameGuid()
        {
            using var root = new TestRoot();
            var program = root.CreateProgram();
            var first = TestRoot.Start(program, root.Descriptor(root.WriteGame("Game-Win64-Shipping", TestRoot.Loop))).ProcessDescriptor;

            var restarted = TestRoot.Execute(program, "restart Game").ProcessDescriptor;

            Assert.True(restarted.IsRun);
            Assert.NotEqual(first.PID, restarted.PID);
            Assert.Equal(first.GUID, restarted.GUID);
            TestRoot.WaitFor(() => !CommonProcessBehaviour.IsRunning(first.PID));
            Assert.True(CommonProcessBehaviour.IsRunning(restarted.PID));
            // A fresh registry reads the saved file, which must already hold the new PID.
            Assert.Equal(restarted.PID, new ProcessRegistry(new SettingsService(root.ConfigRoot)).ByName("Game").PID);
        }

        [Fact]
        public void NewRegistry_TakesBackSavedGamesThatStillRun()
        {
            using var root = new TestRoot();
            var program = root.CreateProgram();
            TestRoot.Start(program, root.Descriptor(root.WriteGame("Game-Win64-Shipping", TestRoot.Loop)));
            var gone = TestRoot.Start(program, root.Descriptor(root.WriteGame("Other-Win64-Shipping", TestRoot.Loop), "Other")).ProcessDescriptor;
            // Other is killed outside the agent, so its saved file names a dead PID that the new
            // registry must drop.
            System.Diagnostics.Process.GetProcessById(gone.PID).Kill();
            TestRoot.WaitFor(() => !CommonProcessBehaviour.IsRunning(gone.PID));

            var registry = new ProcessRegistry(new SettingsService(root.ConfigRoot));

            Assert.Equal(new[] { "Game" }, registry.Processes.Values.Select(pd => pd.Name));
        }

        [Fact]
        public void StartGameByPathAndKillByName()
        {
            using var root = new TestRoot();
            var program = root.CreateProgram();
            root.WriteGame("Free-Win64-Shipping", TestRoot.Loop);

            // startgame takes a path relative to the builds folder, with '*' in place of
            // separators.
            Assert.Equal("\"started App*Main*WindowsNoEditor*Free-Win64-Shipping\"", program.Execute("startgame App*Main*WindowsNoEditor*Free-Win64-Shipping"));
            TestRoot.WaitFor(() => TestRoot.Runs("Free-Win64-Shipping"));
            Assert.Equal("\"killed Free-Win64-Shipping\"", program.Execute("kill Free-Win64-Shipping"));
            TestRoot.WaitFor(() => !TestRoot.Runs("Free-Win64-Shipping"));
            Assert.Equal("\"process Free-Win64-Shipping not found\"", program.Execute("kill Free-Win64-Shipping"));

            // A path that climbs out of the builds folder through ".." is refused with an argument
            // error message.
            Assert.Equal("\"Game path must be inside the builds folder (Parameter 'path')\"", program.Execute("startgame ..*..*..*config*settings.json"));
        }
    }
}
