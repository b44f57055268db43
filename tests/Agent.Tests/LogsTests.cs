/*
 * Tests that stopping or losing a game sends its logs over SFTP, using the log and crash layout
 * from WriteLogs and the upload folder from TestRoot. They check the archive's remote folder, its
 * name and its entries. They also check that the crash folder is deleted after a good upload. A
 * failed upload keeps the crash folder and leaves only a temporary archive that vanishes after the
 * configured delay.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Agent.Tests
{
    public class LogsTests
    {
        /// <summary>
        /// Two client logs, a server log and a crash folder, laid out as the game leaves them.
        /// </summary>
        private static string WriteLogs(TestRoot root)
        {
            var saved = Path.Combine(root.GameFolder, "Game", "Saved");
            var logs = Directory.CreateDirectory(Path.Combine(saved, "Logs")).FullName;
            File.WriteAllText(Path.Combine(logs, "old.log"), "old");
            // Backdated by an hour so new.log is the newest client log; old.log must then be
            // missing from the archive.
            File.SetLastWriteTime(Path.Combine(logs, "old.log"), DateTime.Now.AddHours(-1));
            File.WriteAllText(Path.Combine(logs, "new.log"), "new");
            var serverLogs = Directory.CreateDirectory(Path.Combine(root.BuildsPath, "App", "Main", "WindowsServer", "Game", "Saved", "Logs")).FullName;
            File.WriteAllText(Path.Combine(serverLogs, "server.log"), "server");
            var crash = Directory.CreateDirectory(Path.Combine(saved, "Crashes", "Crash1")).FullName;
            File.WriteAllText(Path.Combine(crash, "dump.dmp"), "dump");
            return crash;
        }

        private static string[] Uploads(TestRoot root) => Directory.GetFiles(root.FtpPath, "*", SearchOption.AllDirectories);

        [Fact]
        public void Stop_UploadsNewestLogsAndCrashesThenDeletesCrashFolder()
        {
            using var root = new TestRoot();
            var program = root.CreateProgram(settings => settings["EnableFtpLogs"] = true);
            var crash = WriteLogs(root);
            var pd = root.Descriptor(root.WriteGame("Game-Win64-Shipping", TestRoot.Loop));
            TestRoot.Start(program, pd);

            program.Execute("stop Game");

            TestRoot.WaitFor(() => !Directory.Exists(crash));
            var zip = Assert.Single(Uploads(root));
            // The remote folder is the date, then the playground id and name, then the app, then
            // the session start time with its type and CRASH. For example, PlaygroundId 7 and
            // PlaygroundName Arena give "7 Arena".
            Assert.Equal(Path.Combine(root.FtpPath, $"{DateTime.Now:yyyy.MM.dd}", "7 Arena", "App", $"{pd.SessionStarted:HH-mm-ss} Tournament CRASH"), Path.GetDirectoryName(zip));
            Assert.EndsWith(" CRASH Game 1.2.zip", zip);
            using var archive = ZipFile.OpenRead(zip);
            // Entry names are relative to the build folder, so client files sit under
            // WindowsNoEditor and the server log under WindowsServer.
            Assert.Equal(new[] { "WindowsNoEditor/Crashes/Crash1/dump.dmp", "WindowsNoEditor/Logs/new.log", "WindowsServer/Logs/server.log" }, archive.Entries.Select(entry => entry.FullName).OrderBy(name => name));
        }

        [Fact]
        public void FailedUpload_KeepsCrashFolderAndRemovesArchiveAfterDelay()
        {
            using var root = new TestRoot();
            var program = root.CreateProgram(settings =>
            {
                settings["EnableFtpLogs"] = true;
                // The wrong password makes the SFTP upload fail.
                settings["FtpLogsPassword"] = "wrong";
                settings["DelayBeforeRemoveLogArchiveInSeconds"] = 3;
            });
            var crash = WriteLogs(root);
            TestRoot.Start(program, root.Descriptor(root.WriteGame("Game-Win64-Shipping", TestRoot.Loop)));
            // The archive is searched for in the system temp folder by the end of its name.
            Func<bool> archived = () => Directory.GetFiles(Path.GetTempPath(), "* CRASH Game 1.2.zip").Length > 0;

            program.Execute("stop Game");

            // Seeing the archive appear and then vanish shows it is removed after the 3-second
            // delay even though the upload failed.
            TestRoot.WaitFor(archived);
            TestRoot.WaitFor(() => !archived());
            Assert.Empty(Uploads(root));
            Assert.True(Directory.Exists(crash));
        }

        [Fact]
        public void GameThatExitsByItself_StaysListedNotRunningAndSendsLogs()
        {
            using var root = new TestRoot();
            var program = root.CreateProgram(settings => settings["EnableFtpLogs"] = true);
            var crash = WriteLogs(root);
            // This script exits after two seconds, so the logs must go out without any stop
            // command.
            TestRoot.Start(program, root.Descriptor(root.WriteGame("Game-Win64-Shipping", "sleep 2")));

            TestRoot.WaitFor(() => !Directory.Exists(crash));

            Assert.Single(Uploads(root));
            Assert.False(program.ProcessesService.ByName("Game").IsRun);
        }
    }
}
