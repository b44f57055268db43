/*
 * Holds the descriptors of processes the agent started in two maps, one keyed by GUID and one by
 * name, and keeps them in step under a single lock. On construction it reloads descriptors saved
 * as LastProcessResult JSON files in ConfigRoot. It keeps only those whose PID still belongs to a
 * process with the saved executable's name.
 */
using Agent.Models;
using Agent.Modules.Settings;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Agent.Modules
{
    public class ProcessRegistry
    {
        public IDictionary<Guid, ProcessDescriptor> Processes { get; }= new Dictionary<Guid, ProcessDescriptor>();
        private readonly IDictionary<String, ProcessDescriptor> _processesByName = new Dictionary<String, ProcessDescriptor>();
        private readonly object _lock = new object();
        /// <summary>
        /// The lock Add, Remove and Update take; held by callers that enumerate Processes.
        /// </summary>
        internal object SyncRoot => _lock;
        private readonly SettingsService _settingsService;
        private readonly ILogger log = Log.ForContext(typeof(ProcessRegistry));
        
        /// <summary>
        /// The maps are filled directly here. Dictionary.Add throws if two saved descriptors share
        /// a GUID or a name.
        /// </summary>
        public ProcessRegistry(SettingsService settingsService)
        {
            _settingsService = settingsService;
            //Читаем все файлы с сохраненными результатами старта процессов

            var savedProcesses = FindPdInSavedFiles();

            foreach (var pd in savedProcesses)
            {
                if (CheckProcessIsActive(pd.PID, pd.Path))
                {
                    Processes.Add(pd.GUID, pd);
                    _processesByName.Add(pd.Name, pd);
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the GUID or the name is already present, so
        /// callers remove an old entry first or use Update.
        /// </summary>
        public void Add(ProcessDescriptor pd)
        {
            lock (_lock)
            {
                Processes.Add(pd.GUID, pd);
                _processesByName.Add(pd.Name, pd);
            }
        }

        /// <summary>
        /// Removing an absent key does nothing in either map, so Remove does not fail on an unknown
        /// descriptor.
        /// </summary>
        public void Remove(ProcessDescriptor pd)
        {
            lock (_lock)
            {
                Processes.Remove(pd.GUID);
                _processesByName.Remove(pd.Name);
            }
        }

        /// <summary>
        /// Adds or replaces in both maps without failing on a missing entry; an entry with the same
        /// name under another GUID is replaced in both.
        /// </summary>
        public void Update(ProcessDescriptor pd)
        {
            lock (_lock)
            {
                if (_processesByName.TryGetValue(pd.Name, out ProcessDescriptor sameName))
                    Processes.Remove(sameName.GUID);
                _processesByName[pd.Name] = pd;
                Processes[pd.GUID] = pd;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name; CommonProcessBehaviour.Start catches
        /// it.
        /// </summary>
        public ProcessDescriptor ByName(string name)
        {
            return _processesByName[name];
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown GUID.
        /// </summary>
        public ProcessDescriptor ByGUID(Guid guid)
        {
            return Processes[guid];
        }

        private List<ProcessDescriptor> FindPdInSavedFiles()
        {

            var files = Directory.GetFiles(_settingsService.ConfigRoot);
            List<ProcessDescriptor> processDescriptors = new List<ProcessDescriptor>();
            foreach (var item in files)
            {
                // Takes any file whose path contains LastProcessResult, the prefix that
                // ProcessesService.SaveProcessDescriptor writes.
                if (!item.Contains("LastProcessResult"))
                {
                    continue;
                }
                StreamReader reader = new StreamReader(item);
                string input = reader.ReadToEnd();

                // A file that fails to parse is logged and skipped so the others still load. The
                // reader is closed either way.
                try
                {
                    var processDescriptor = JsonConvert.DeserializeObject<ProcessDescriptor>(input);
                    processDescriptors.Add(processDescriptor);
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                }
                finally
                {
                    reader.Close();
                }
            }
            return processDescriptors;
        }

        /// <summary>
        /// Matches on both the PID and the process name, which has no extension, so a PID now held
        /// by another program is not taken as the saved process. Example: path C:\Apps\Game.exe
        /// with PID 1234 matches only if process 1234 is named Game.
        /// </summary>
        private bool CheckProcessIsActive(int pid, string path)
        {
            var exeName = Path.GetFileNameWithoutExtension(path);
            Process[] runningProcesses = Process.GetProcesses();
            foreach (var runningProcess in runningProcesses)
            {
                if (runningProcess.Id == pid && runningProcess.ProcessName == exeName)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
