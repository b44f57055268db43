/*
 * Starts, stops and restarts external processes described by ProcessDescriptor, records them in
 * ProcessRegistry, and can attach an AppProcessWatcher whose stop event marks the descriptor as
 * not running. Start launches the executable from its own folder and gives the descriptor a GUID
 * if it has none. It then replaces any registry entry with the same name and stores the watcher in
 * _processWatchers, keyed by descriptor. Stop removes the registry entry and the watcher before
 * killing the process tree, so the watcher's stop handler does not also run for that exit.
 * Whenever a watcher is dropped and FTP logs are enabled, a background task zips the app's log and
 * crash files, uploads them over SFTP and cleans up afterwards.
 */
using System.Diagnostics;
using Agent.Models;
using HTTPProtocol.Helpers;
using Serilog;
using System.IO;
using System.Management;
using Agent.Modules.Settings;
using Swan;
using System.Net.Sockets;
using System.Net;
using System.Linq;
using Agent.Modules.SteamVR;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Modules
{
    /// <summary>
    /// Each call reports its outcome as a StartProcessResult. CommonProcessBehaviour catches
    /// exceptions and returns them in Error and ErrorText instead of letting them propagate.
    /// </summary>
    public interface IProcessBehaviour
    {
        public StartProcessResult Start(ProcessDescriptor pd, bool startWatcher=true);
        public StartProcessResult Stop(ProcessDescriptor pd);
        public StartProcessResult Restart(ProcessDescriptor pd);
    }

    /// <summary>
    /// _steamVRProcessInfo is read only so the SteamVR process is spared when a process tree is
    /// killed. _processesService carries out the individual kills.
    /// </summary>
    class CommonProcessBehaviour : IProcessBehaviour
    {
        private readonly ILogger log = Log.ForContext(typeof(CommonProcessBehaviour));
        private readonly ProcessRegistry _registry;
        private readonly SettingsService _settingsService;
        private readonly SteamVRService _vrService;
        private readonly SteamVRProcessInfo _steamVRProcessInfo;
        private readonly ProcessesService _processesService;

        /// <summary>
        /// Filled by Start and emptied by Stop or OnProcessStopped. The event carries no
        /// descriptor, so OnProcessStopped finds the key by scanning the values for the sending
        /// watcher.
        /// </summary>
        private readonly Dictionary<ProcessDescriptor, AppProcessWatcher> _processWatchers = new Dictionary<ProcessDescriptor, AppProcessWatcher>();

        public CommonProcessBehaviour(ProcessRegistry registry, SettingsService settingsService, SteamVRService vrService, SteamVRProcessInfo steamVRProcessInfo, ProcessesService processesService)
        {
            _settingsService = settingsService;
            _registry = registry;
            _vrService = vrService;
            _steamVRProcessInfo = steamVRProcessInfo;
            _processesService = processesService;
        }

        /// <summary>
        /// Starts again only when Stop reports NoError with an empty ErrorText. Stop only logs a
        /// failed lookup or kill, so a process that was already gone still gets restarted. Start is
        /// called with the default startWatcher of true, so the restarted process gets a watcher
        /// whatever the first call used.
        /// </summary>
        public StartProcessResult Restart(ProcessDescriptor pd)
        {
            StartProcessResult stopResult = Stop(pd);
            if (stopResult.Error == StartProcessError.NoError && string.IsNullOrEmpty(stopResult.ErrorText))
                return Start(stopResult.ProcessDescriptor);

            return stopResult;
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has this PID, and that is read
        /// as not running; any other exception propagates. A PID that another program has since
        /// taken still counts as running.
        /// </summary>
        public static bool IsRunning(int pid)
        {

            try
            {
                Process.GetProcessById(pid).Dispose();
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        public StartProcessResult Start(ProcessDescriptor pd, bool startWatcher=true)
        {
            try
            {
                log.Information("Prepare to start process " + pd.AppName + " " + pd.Path);
                using Process process = new Process();
                // Disposing the Process object only releases the handle and leaves the program
                // running. With UseShellExecute false, FileName is run directly as an executable
                // with Arguments. The working directory is the executable's folder, so relative
                // paths inside the program resolve there.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.WorkingDirectory =
                    Path.GetDirectoryName(pd.Path); 
                process.StartInfo.FileName = pd.Path;
                process.StartInfo.Arguments = pd.Args;

                log.Information("Starting process " + pd.AppName + " " + pd.Path);
                process.Start();
                log.Information($"Process {pd.AppName} {pd.Path} started with {process.Id} PID");
                // IsRun is false if the program has already exited by the time of this check.
                pd.PID = process.Id;
                pd.IsRun = IsRunning(process.Id);

                // A descriptor with an empty GUID gets a new one. An existing GUID, as on Restart,
                // is kept, so the registry key stays the same.
                if (pd.GUID.Equals(Guid.Empty))
                {
                    pd.GUID = Guid.NewGuid();
                }
                
                ProcessDescriptor existingPd = null;
                // ByName throws KeyNotFoundException when no entry has this name; here that just
                // means there is nothing to replace.
                try
                {
                    existingPd = _registry.ByName(pd.Name);
                }
                catch (System.Exception)
                {
                }

                // Removing the old entry first keeps Add from failing on a duplicate name in the
                // name map.
                if (existingPd != null)
                {
                    _registry.Remove(existingPd);
                }

                log.Information($"Try add process {pd.AppName} {pd.Path} to registry");
                _registry.Add(pd);
                log.Information($"Process {pd.AppName} {pd.PID} added to registry");
                
                // The watcher is built from the executable path alone. Its stop event is wired to
                // OnProcessStopped, which looks the descriptor up again in _processWatchers.
                if (startWatcher)
                {
                    var processWatcher = new AppProcessWatcher(pd.Path);
                    
                    processWatcher.OnProcessStopped += OnProcessStopped;
                    _processWatchers[pd] = processWatcher;
                }
                
                return new StartProcessResult()
                {
                    ProcessDescriptor = pd
                };

            }
            catch (FileNotFoundException e1)
            {
                // FileNotFoundException is reported as CannotStartProcess. Every other exception,
                // including one thrown after the process has already started, is reported as
                // CallingInternalError with the exception message.
                log.Error(e1, "error starting process, file " + pd?.Path + " not found");
                return new StartProcessResult()
                {
                    ProcessDescriptor = pd,
                    ErrorText = e1.Message,
                    Error = StartProcessError.CannotStartProcess
                };
            }
            catch (Exception e)
            {
                log.Error(e, "error starting process " + pd?.Path);
                return new StartProcessResult()
                {
                    ProcessDescriptor = pd,
                    ErrorText = e.Message,
                    Error = StartProcessError.CallingInternalError
                };
            }
        }

        /// <summary>
        /// Depth-first: each child's subtree is queued for killing before the child itself, and the
        /// parent comes last. A child whose PID equals the SteamVR process id is skipped together
        /// with everything under it. KillProcessById works on a background task, so the kills have
        /// only been requested when this method returns.
        /// </summary>
        private void KillProcessAndChildren(Process process)
        {
            IList<Process> childProcesses = GetChildProcesses(process);

            foreach (var childProcess in childProcesses)
            {
                var childPid = childProcess.Id;

                var vrPid = _steamVRProcessInfo.Watcher.Model.ProcessId;

                if (childPid == vrPid)
                {
                    continue;
                }

                KillProcessAndChildren(childProcess);
                _processesService.KillProcessById(childProcess.Id);
            }

            _processesService.KillProcessById(process.Id);
        }

        /// <summary>
        /// Uses WMI because Process has no parent-child query. A child that exits between the query
        /// and the lookup is skipped, so the rest of the tree is still killed.
        /// </summary>
        private static IList<Process> GetChildProcesses(Process process) => new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessID={process.Id}")
            .Get()
            .Cast<ManagementObject>()
            .Select(mo =>
            {
                // Convert.ToInt32 turns the WMI property value into the int that GetProcessById
                // takes.
                try { return Process.GetProcessById(Convert.ToInt32(mo["ProcessID"])); }
                catch (ArgumentException) { return null; }
            })
            .Where(child => child != null)
            .ToList();

        /// <summary>
        /// Removes the descriptor from the registry first, then drops its watcher, then kills the
        /// tree found by the stored PID. Errors in the lookup or the kill are only logged, so the
        /// result still carries no error and IsRun is set to false.
        /// </summary>
        public StartProcessResult Stop(ProcessDescriptor pd)
        {
            try
            {
                log.Information($"Try to remove descriptor from registry {pd.AppName} {pd.Name} {pd.Path}");
                _registry.Remove(pd);
                log.Information($"Descriptor from registry removed {pd.AppName} {pd.Name} {pd.Path}");

                // The watcher is unsubscribed and disposed before the kill, so its stop event
                // cannot reach OnProcessStopped. That handler would otherwise put the descriptor
                // back into the registry through Update.
                if (_processWatchers.TryGetValue(pd, out AppProcessWatcher watcher))
                {
                    if (watcher != null)
                    {
                        watcher.OnProcessStopped -= OnProcessStopped;
                        watcher.Dispose();
                        _processWatchers.Remove(pd);
                        // The log upload runs on a background task and is not awaited, so Stop
                        // does not wait for compression or transfer.
                        if (_settingsService.Settings.Item().EnableFtpLogs)
                            Task.Run(() => CollectAndSendLogs(pd));
                    }
                }

                try
                {
                    log.Information($"Getting process by ID {pd.PID}");
                    // GetProcessById throws ArgumentException if the PID is no longer running.
                    // That is logged below, and the descriptor is still marked as stopped.
                    var process = Process.GetProcessById(pd.PID);
                    log.Information($"Try to kill process {process.ProcessName} {pd.Name} {pd.Path}");
                    KillProcessAndChildren(process);
                }
                catch (Exception e)
                {
                    log.Error(e, "error stopping process " + pd?.Path);
                }

                pd.IsRun = false;

                return new StartProcessResult()
                {
                    ProcessDescriptor = pd
                };
            }
            catch (Exception e)
            {
                // Only failures outside the kill step, such as from the registry, the watcher or
                // the settings, reach this catch.
                log.Error(e, "error starting process " + pd?.Path);
                return new StartProcessResult()
                {
                    ProcessDescriptor = pd,
                    ErrorText = e.Message,
                    Error = StartProcessError.CallingInternalError
                };
            }
        }

        /// <summary>
        /// Only watchers still held in _processWatchers are handled, so an event from a watcher
        /// that Stop already dropped is ignored. The watcher is detached and disposed here as well,
        /// so it fires into this handler at most once.
        /// </summary>
        private void OnProcessStopped(object sender, EventArgs e)
        {
            var processWatcher = sender as AppProcessWatcher;
            if (processWatcher != null && processWatcher.Model?.ExePath != null)
            {
                // When nothing matches, FirstOrDefault on a dictionary returns a default pair
                // whose Key is null, and the next check catches that.
                var pd = _processWatchers.FirstOrDefault(pair => pair.Value == processWatcher).Key;

                if (pd != null)
                {
                    // Dropped here as Stop does, so a later Stop or Restart does not upload the
                    // logs again.
                    processWatcher.OnProcessStopped -= OnProcessStopped;
                    processWatcher.Dispose();
                    _processWatchers.Remove(pd);
                    // Update re-inserts the descriptor with IsRun false even if it was no longer
                    // in the registry. Failures here are ignored so the log upload below still
                    // runs.
                    try
                    {
                        pd.IsRun = false;
                        _registry.Update(pd);
                    }
                    catch (Exception)
                    {

                    }
                    log.Information(DateTime.Now.ToString());
                    if (_settingsService.Settings.Item().EnableFtpLogs)
                        Task.Run(() => CollectAndSendLogs(pd));
                    log.Information(DateTime.Now.ToString());
                }

            }
        }

        /// <summary>
        /// Runs on a background task, and every failure is logged and swallowed. It gathers files
        /// with GetLogsPaths, zips them into the temp folder and uploads the archive by SFTP. Crash
        /// directories are deleted only after a successful upload, so unsent crash data is kept.
        /// The archive is removed after the configured delay whether or not the upload succeeded.
        /// </summary>
        private async Task CollectAndSendLogs(ProcessDescriptor pd)
        {
            try
            {
                var timeStamp = DateTime.Now;
                var exeName = Path.GetFileNameWithoutExtension(pd.Path);
                var appName = pd.AppName;
                var appPath = pd.Path;
                var version = pd.AppVersion;
                var ip = GetLocalIPAddress();
                var computerName = System.Environment.MachineName;
                var playgroundId = pd.PlaygroundId;
                var playgroundName = pd.PlaygroundName;
                var sessionStart = pd.SessionStarted;
                var sessionType = pd.SessionType;

                List<string> crashesPaths;
                var paths = GetLogsPaths(appPath, _settingsService.Settings.Item().BuildsPath, version, exeName, out crashesPaths, _settingsService.Settings.Item().IncludeCrashes, _settingsService.Settings.Item().OnlyLatestLogs);

                // Any crash directory found marks both the archive name and the target folder with
                // the CRASH suffix.
                var crashMark = crashesPaths?.Count > 0 ? " CRASH" : string.Empty;

                // The archive name joins these parts, separated by spaces: the IP, the machine
                // name, the local time as yyyy.MM.dd HH-mm-ss, the optional crash mark, the
                // descriptor name and the version.
                var logFileName = $"{ip} {computerName} {timeStamp:yyyy.MM.dd HH-mm-ss}{crashMark} {pd.Name} {version}.zip";
                // The target folder is built in this order: FtpLogsPath, the day as yyyy.MM.dd,
                // the playground id and name, the app name, and the session start as HH-mm-ss with
                // the session type and crash mark. It ends with a slash.
                var targetPath = $"{_settingsService.Settings.Item().FtpLogsPath}/" +
                    $"{timeStamp:yyyy.MM.dd}/" +
                    $"{playgroundId} {playgroundName}/" +
                    $"{appName}/" +
                    $"{sessionStart:HH-mm-ss} {sessionType}" +
                    $"{crashMark}/";
                
                // The archive is written to the system temp folder under the same name it gets on
                // the server.
                var logFileFullName = Path.Combine(Path.GetTempPath(), logFileName);


                try
                {
                    // If compression fails, the method ends here without uploading or deleting
                    // anything.
                    ZipHelper.CompressFolders(paths, logFileFullName, System.IO.Compression.CompressionLevel.Optimal);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Error compressing logs to zip archive");
                    return;
                }

                var downloader = new SftpDownloader(new SftpProperties()
                {
                    Host = _settingsService.Settings.Item().FtpLogsHost,
                    Port = _settingsService.Settings.Item().FtpLogsPort,
                    Username = _settingsService.Settings.Item().FtpLogsLogin,
                    Password = _settingsService.Settings.Item().FtpLogsPassword
                });


                var cts = new CancellationTokenSource();

                // The boolean result of UploadFile gates only the crash cleanup. The token source
                // is not cancelled anywhere in this method.
                if (await downloader.UploadFile(targetPath, logFileName, logFileFullName, cts.Token))
                {
                    if (crashesPaths?.Count > 0)
                    {
                        log.Information($"Deleting {crashesPaths.Count} crash directories");
                        foreach (var crashPath in crashesPaths)
                        {
                            try
                            {
                                // A recursive delete removes each crash folder together with all
                                // its files.
                                Directory.Delete(crashPath, true);
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex, "error deleting crash " + crashPath);
                            }

                        }
                    }
                }

                try
                {
                    int secondInMs = 1000;
                    // The delay setting is converted to milliseconds, so 30 becomes 30000.
                    await Task.Delay(_settingsService.Settings.Item().DelayBeforeRemoveLogArchiveInSeconds * secondInMs);
                    File.Delete(logFileFullName);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Error deleting logs archive");
                }

            }
            catch (Exception ex)
            {
                log.Error(ex, "Error uploading logs to ftp");
            }
        }

        /// <summary>
        /// Expects appPath as buildsPath/App/Branch/... with the platform's directory separator; a
        /// shorter path makes the index into the split parts throw.
        /// </summary>
        private static List<Tuple<string, string>> GetLogsPaths(string appPath, string buildsPath, string version, string exeName, out List<string> crashesDirs, bool includeCrashes = true, bool onlyLatestLogs = true)
        {
            // crashesDirs starts empty, so the caller always gets a list. It is filled only when
            // includeCrashes is true and the matching Crashes folder exists.
            crashesDirs = new List<string>();
            var logsDir = "Logs";
            var crashesDir = "Crashes";
            var savedDir = "Saved";
            var winServer = "WindowsServer";
            var winNoEditor = "WindowsNoEditor";

            var logPaths = new List<Tuple<string, string>>();
            
            // Example: buildsPath D:\Builds and appPath
            // D:\Builds\Game\Main\Bin\Game-Win64-Shipping.exe leave
            // Game\Main\Bin\Game-Win64-Shipping.exe. So appName is Game, appBranchName is Main and
            // pathAppBuildNameDir is D:\Builds\Game\Main.
            var appPathWithoutBuildsPath = appPath.Replace(buildsPath + Path.DirectorySeparatorChar, "");
            var appPathPartials = appPathWithoutBuildsPath.Split(Path.DirectorySeparatorChar);
            var appName = appPathPartials[0];
            var appBranchName = appPathPartials[1];
            var pathAppBuildNameDir = Path.Combine(buildsPath, appName, appBranchName);
            const string win64Shipping = "-Win64-Shipping";
            
            // Game-Win64-Shipping becomes Game. GameServer-Win64-Shipping becomes GameServer,
            // which marks a server and is then cut to Game, so server and client share one folder
            // name under WindowsServer and WindowsNoEditor.
            exeName = exeName.Replace(win64Shipping, "");
            var isServer = exeName.EndsWith("Server");

            if(isServer)
                exeName = exeName.Replace("Server", "");

            // Continuing the example, these are D:\Builds\Game\Main\WindowsServer\Game\Saved and
            // D:\Builds\Game\Main\WindowsNoEditor\Game\Saved.
            var pathWinServer = Path.Combine(pathAppBuildNameDir, winServer, exeName, savedDir);
            var pathNoEdit = Path.Combine(pathAppBuildNameDir, winNoEditor, exeName, savedDir);

            var winServerLogs = Path.Combine(pathWinServer, logsDir);
            var winNoEditorLogs = Path.Combine(pathNoEdit, logsDir);

            // Logs from both the server and the no-editor folders are collected whatever isServer
            // says. Each tuple pairs a folder label, such as WindowsServer\Logs, with a file's
            // full path, for ZipHelper.CompressFolders.
            var directoryWinLogsInfo = new DirectoryInfo(winServerLogs);
            if (directoryWinLogsInfo.Exists)
            {
                var files = directoryWinLogsInfo.GetFiles();

                if (files.Length > 0)
                {
                    // With onlyLatestLogs, only the file with the newest LastWriteTime is taken.
                    if (onlyLatestLogs)
                        logPaths.Add(new Tuple<string, string>(winServer + "\\" + logsDir, files.OrderByDescending(f => f.LastWriteTime).First().FullName));
                    else
                    {
                        foreach (var file in files)
                            logPaths.Add(new Tuple<string, string>(winServer + "\\" + logsDir, file.FullName));
                    }
                }
            }

            var directoryNoEditorLogsInfo = new DirectoryInfo(winNoEditorLogs);
            if (directoryNoEditorLogsInfo.Exists)
            {
                var files = directoryNoEditorLogsInfo.GetFiles();

                if (files.Length > 0)
                {
                    if (onlyLatestLogs)
                        logPaths.Add(new Tuple<string, string>(winNoEditor + "\\" + logsDir, files.OrderByDescending(f => f.LastWriteTime).First().FullName));
                    else
                    {
                        foreach (var file in files)
                            logPaths.Add(new Tuple<string, string>(winNoEditor + "\\" + logsDir, file.FullName));
                    }
                }
            }

            // Crashes come only from the side that matches isServer. Each crash subfolder is
            // recorded in crashesDirs for deletion after upload, even if it holds no files. Only
            // files directly inside a subfolder are added, labelled with that subfolder's name.
            if (includeCrashes)
            {
                var winServerCrashes = Path.Combine(pathWinServer, crashesDir);
                var winNoEditorCrashes = Path.Combine(pathNoEdit, crashesDir);

                if (isServer)
                {
                    var directoryWinCrashesInfo = new DirectoryInfo(winServerCrashes);
                    if (directoryWinCrashesInfo.Exists)
                    {
                        var crashDirectories = directoryWinCrashesInfo.EnumerateDirectories();
                        foreach (var crashDir in crashDirectories)
                        {
                            crashesDirs.Add(crashDir.FullName);
                            var crashFiles = crashDir.GetFiles();
                            foreach (var crashFile in crashFiles)
                            {
                                logPaths.Add(new Tuple<string, string>($"{winServer}\\{crashesDir}\\{crashDir.Name}", crashFile.FullName));
                            }

                        }
                    }
                }
                else
                {
                    var directoryWinCrashesInfo = new DirectoryInfo(winNoEditorCrashes);
                    if (directoryWinCrashesInfo.Exists)
                    {
                        var crashDirectories = directoryWinCrashesInfo.EnumerateDirectories();
                        foreach (var crashDir in crashDirectories)
                        {
                            crashesDirs.Add(crashDir.FullName);
                            var crashFiles = crashDir.GetFiles();
                            foreach (var crashFile in crashFiles)
                            {
                                logPaths.Add(new Tuple<string, string>($"{winNoEditor}\\{crashesDir}\\{crashDir.Name}", crashFile.FullName));
                            }

                        }
                    }
                }
            }

            return logPaths;
        }

        /// <summary>
        /// Returns the first IPv4 address that DNS resolves for this host's name, or an empty
        /// string if there is none; IPv6 addresses are skipped.
        /// </summary>
        private static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return string.Empty;
        }
    }
}
