/*
 * Resolves an IProcessBehaviour for each descriptor and persists each start result as JSON, so
 * ProcessRegistry can reload it after an agent restart. Each start, stop and restart is logged
 * through ProcessLogger. It also restarts the agent or the machine, launches a game from inside
 * the builds folder, and kills processes by name or by PID. A kill by PID runs on a background
 * task with a taskkill fallback. DefaultBehavior must be set before starting or stopping, because
 * a name with no entry in _behaviors resolves to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Agent.Models;
using Serilog;
using System.Net.NetworkInformation;
using HTTPProtocol.Helpers;
using System.Threading.Tasks;
using System.Linq;
using Agent.Modules.Processes;
using Agent.Modules.Settings;
using Newtonsoft.Json;
using Swan;

namespace Agent.Modules
{
    public class ProcessesService
    {
        private readonly SettingsService _settingsService;
        private readonly ILogger log = Log.ForContext(typeof(ProcessesService));
        private readonly IDictionary<string, IProcessBehaviour> _behaviors = new Dictionary<string, IProcessBehaviour>();
        private readonly ProcessRegistry _registry;
        private IProcessBehaviour _defaultBehaviour;
        /// <summary>
        /// A full path under the system directory, so the fallback does not depend on the search
        /// path.
        /// </summary>
        private static readonly string TaskKillPath = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
        public ProcessesService(SettingsService settingsService, ProcessRegistry processRegistry)
        {
            _settingsService = settingsService;
            _registry = processRegistry;
        }

        public IProcessBehaviour DefaultBehavior
        {
            get { return _defaultBehaviour; }
            set { _defaultBehaviour = value; }
        }

        public event EventHandler RestartRequired;

        /// <summary>
        /// Looks up by descriptor name and falls back to _defaultBehaviour. If that default is
        /// null, the lookup returns null and the calling method throws when it uses it.
        /// </summary>
        private IProcessBehaviour GetProcessBehaviour(ProcessDescriptor pd)
        {
            return _behaviors.GetValueOrDefault(pd.Name, _defaultBehaviour);
        }

        public ProcessDescriptor ByName(string name) => _registry.ByName(name);

        public ProcessDescriptor ByGUID(Guid guid) => _registry.ByGUID(guid);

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


        public IDictionary<Guid, ProcessDescriptor> Processes => _registry.Processes;

        /// <summary>
        /// Rejects the start when a session instance with the same name is still running, returning
        /// that instance with CallingInternalError. Instances whose PID is gone are dropped from
        /// the registry, and the start goes ahead.
        /// </summary>
        public StartProcessResult StartProcess(ProcessDescriptor pd, bool startWatcher=true)
        {
            log.Information("Prepare to start new process " + pd.AppName + " " + pd.Path);

            List<ProcessDescriptor> sessionInstances;
            // The registry values are copied under SyncRoot, so the Remove calls in the loop below
            // do not change the collection being enumerated.
            lock (_registry.SyncRoot)
                sessionInstances = _registry.Processes.Values.Where(pr => pr.IsSessionInstance && pr.Name == pd.Name).ToList();
            log.Information("Check launched processes");
            foreach (var instance in sessionInstances)
            {
                bool isRunning = IsRunning(instance.PID);
                if (isRunning)
                {
                    log.Information("Agent has launched another session instance");
                    return new StartProcessResult()
                    {
                        Error = StartProcessError.CallingInternalError,
                        ProcessDescriptor = instance,
                        ErrorText = "Agent has launched another session instance "
                    };
                }
                log.Information("Remove old sesion instance from registry");
                _registry.Remove(instance);
            }

            log.Information("Get process behaviour and start");
            var res = GetProcessBehaviour(pd).Start(pd, startWatcher);
            log.Information("Behaviour started");
            // Saved even when Start failed. The file for a given name is overwritten on every
            // start.
            SaveProcessDescriptor(res);
            ProcessLogger.LogProcess("StartProcess", res);
            return res;
        }

        /// <summary>
        /// Writes LastProcessResult plus the name plus .json into ConfigRoot, so a descriptor named
        /// Game goes to LastProcessResultGame.json. The writer is closed even when the write fails.
        /// </summary>
        private void SaveProcessDescriptor(StartProcessResult res)
        {
            string json = JsonConvert.SerializeObject(res.ProcessDescriptor, Newtonsoft.Json.Formatting.Indented);

            //write string to file
            System.IO.StreamWriter file = new System.IO.StreamWriter(Path.Combine(_settingsService.ConfigRoot, "LastProcessResult" + res.ProcessDescriptor.Name + ".json"));
            try { file.Write(json); }
            catch (Exception ex) { log.Error(ex.Message); }
            finally
            {
                file.Close();
            }
        }

        public StartProcessResult StopProcess(ProcessDescriptor pd)
        {
            log.Information($"Get process behaviour and stop {pd.AppName} {pd.Name} {pd.Path}");
            var res = GetProcessBehaviour(pd).Stop(pd);
            log.Information($"Behaviour stopped {pd.AppName} {pd.Name} {pd.Path}");
            ProcessLogger.LogProcess("StopProcess", res);
            return res;
        }

        public StartProcessResult RestartProcess(ProcessDescriptor pd, bool startWatcher=true)
        {
            var res = GetProcessBehaviour(pd).Restart(pd);
            // The restarted game runs under a new PID, which an agent restart must find.
            SaveProcessDescriptor(res);
            ProcessLogger.LogProcess("RestartProcess", res);
            return res;
        }

        /// <summary>
        /// Raises RestartRequired first, then launches a new copy by the app domain's friendly
        /// name, then exits with code 0.
        /// </summary>
        internal void RestartAgent()
        {
            RestartRequired?.Invoke(this, EventArgs.Empty);
            Process.Start(AppDomain.CurrentDomain.FriendlyName);
            Environment.Exit(0);
        }

        internal void RestartMachine()
        {
            // -f forces running programs to close and -r restarts, with a delay of zero seconds.
            Process.Start("shutdown.exe", "-f -r -t 0");
        }

        internal void ShutDown()
        {
            // Shuts down after zero seconds, without the force flag that RestartMachine passes.
            Process.Start("shutdown", "/s /t 0");
        }

        /// <summary>
        /// The path arrives with * as its separator and is resolved against the builds folder, or
        /// against the current directory if none is set. Example: Game*Main*Game.exe under
        /// D:\Builds gives D:\Builds\Game\Main\Game.exe, while ..*x.exe resolves to D:\x.exe and is
        /// rejected.
        /// </summary>
        public void StartGameByPath(string path)
        {
            var buildsPath = _settingsService.Settings.Item().BuildsPath;
            path = path.Replace("*", "/");
            string baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(buildsPath) ? "." : buildsPath);
            string pathToGame = Path.GetFullPath(Path.Combine(baseFullPath, path));
            // The trailing separator stops a sibling such as D:\BuildsOld from passing the prefix
            // test; the comparison ignores case.
            string basePrefix = Path.EndsInDirectorySeparator(baseFullPath)
                ? baseFullPath
                : baseFullPath + Path.DirectorySeparatorChar;
            if (!pathToGame.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Game path must be inside the builds folder", nameof(path));
            }
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = pathToGame;
            Process.Start(startInfo);
        }

        /// <summary>
        /// Kills only the first process with this name, compared without an extension. Returns null
        /// on success, the exception message if Kill fails, or a not-found message.
        /// </summary>
        public string KillProcessByName(string name)
        {
            Process[] runningProcesses = Process.GetProcesses();
            foreach (var runningProcess in runningProcesses)
            {
                if (runningProcess.ProcessName != name)
                {
                    continue;
                }
                try
                {
                    runningProcess.Kill();
                    return null;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
            return "process " + name + " not found";
        }

        /// <summary>
        /// Returns at once, because the kill runs on a background task. If the lookup or Kill
        /// throws, for instance because the PID is already gone, taskkill /F /T is started to
        /// force-end the PID with its child tree. Errors are logged only when that launch fails as
        /// well.
        /// </summary>
        public void KillProcessById(int processId)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Process proc = Process.GetProcessById(processId);
                    proc.Kill();
                }
                catch (Exception ex)
                {
                    try
                    {
                        var args = $"/F /pid {processId} /T";
                        var startInfo = new ProcessStartInfo(TaskKillPath, args)
                        {
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        Process.Start(startInfo);
                    }
                    catch (System.Exception ex1)
                    {
                        log.Error(ex.Message);
                        log.Error(ex1.Message);
                    }

                }
            });
        }
    }
}
