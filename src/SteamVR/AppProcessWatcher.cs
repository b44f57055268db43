using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Timer = System.Timers.Timer;

namespace Agent.Modules.SteamVR
{
    public class AppProcessModel
    {
        public string ExePath { get; set; }
        public int? ProcessId { get; set; }
    }

    /// <summary>
    /// Polls for the process of an exe, recognised as ProcessRegistry does by the exe's file name
    /// without extension, and raises OnProcessStopped when the one it saw is gone.
    /// </summary>
    public class AppProcessWatcher : IDisposable
    {
        private const int TIME_BTW_PROC_CHECK = 1000;
        private readonly Timer _timer = new Timer(TIME_BTW_PROC_CHECK);

        public AppProcessWatcher(string exePath)
        {
            Model = new AppProcessModel() { ExePath = exePath };
            CheckProcess();
            _timer.Elapsed += (source, e) => CheckProcess();
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        public AppProcessModel Model { get; }

        public event EventHandler OnProcessStopped;

        private void CheckProcess()
        {
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Model.ExePath));
            var wasRunning = Model.ProcessId != null;
            Model.ProcessId = processes.FirstOrDefault()?.Id;
            foreach (var process in processes)
                process.Dispose();
            if (wasRunning && Model.ProcessId == null)
                OnProcessStopped?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
