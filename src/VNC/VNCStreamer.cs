/*
 * Keeps two websockify proxies running and remembers each one's PID; they forward a permanent and
 * a temporary WebSocket port to the local VNC port. After both start, a 15 second timer checks the
 * PIDs. If either process is gone, it kills both and starts them again. Settings are read once, in
 * the constructor.
 */
using Agent.Modules;
using Agent.Modules.Settings;
using Serilog;
using System;
using System.Diagnostics;
using Timer = System.Timers.Timer;

namespace Agent.Modules.VNC
{
    public class VNCStreamer
    {
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Static, so it is shared by all instances; SetTimer disposes the previous timer before
        /// creating a new one.
        /// </summary>
        static Timer _timer;
        private readonly ProcessesService _processesService;

        private bool _enable;
        private string _websockifyPath;
        private int _vncPort;
        private int _webSocketPortPermanent;
        private int _webSocketPortTemporary;

        private const int TIME_BTW_PROC_CHECK = 15000;

        /// <summary>
        /// Zero means that proxy has not been started yet or was reset by Restart.
        /// </summary>
        int _webSocketPortPermanentPID = 0;
        int _webSocketPortTemporaryPID = 0;

        readonly ILogger log = Log.ForContext(typeof(VNCStreamer));

        public VNCStreamer(SettingsService settingsService, ProcessesService processesService)
        {
            _settingsService = settingsService;
            _websockifyPath = _settingsService.Settings.Item().WebSockifyPath;
            _webSocketPortPermanent = _settingsService.Settings.Item().VNCWebSocketPortPermanent;
            _webSocketPortTemporary = _settingsService.Settings.Item().VNCWebSocketPortTemporary;
            _processesService = processesService;
            _vncPort = _settingsService.Settings.Item().VNCPort;
        }

        public void StartProxy()
        {
            // If both PIDs are set, both proxies are taken to be running and nothing is started.
            if (_webSocketPortPermanentPID != 0 && _webSocketPortTemporaryPID != 0)
                return;

            try
            {
                // Kept when an earlier call started it and then failed on the permanent proxy.
                if (_webSocketPortTemporaryPID == 0)
                    _webSocketPortTemporaryPID = CreateProgramInstance(_webSocketPortTemporary);

                _webSocketPortPermanentPID = CreateProgramInstance(_webSocketPortPermanent);

                // If either start throws before this line, the error is only logged and the timer
                // is not created again.
                SetTimer();

            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        public int CreateProgramInstance(int port)
        {
            using Process proxy = new Process();
            proxy.StartInfo.FileName = _websockifyPath;
            proxy.StartInfo.Arguments = $"{port} 127.0.0.1:{_vncPort}";
            proxy.Start();
            return proxy.Id;
        }

        private void SetTimer()
        {
            _timer?.Dispose();
            // Create a timer with a fifteen second interval.
            _timer = new System.Timers.Timer(TIME_BTW_PROC_CHECK);
            // Hook up the Elapsed event for the timer. 
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        private void OnTimedEvent(System.Object source, System.Timers.ElapsedEventArgs e)
        {
            CheckProcesses();
        }

        private void CheckProcesses()
        {
            // If either proxy is missing, both are restarted.
            if (!IsRunning(_webSocketPortPermanentPID) || !IsRunning(_webSocketPortTemporaryPID))
            {
                Restart();
            }
        }

        /// <summary>
        /// The kills are requested on background tasks, so the new proxies may start before the old
        /// ones have ended. StartProxy then replaces the timer.
        /// </summary>
        private void Restart()
        {
            _processesService.KillProcessById(_webSocketPortPermanentPID);
            _webSocketPortPermanentPID = 0;
            _processesService.KillProcessById(_webSocketPortTemporaryPID);
            _webSocketPortTemporaryPID = 0;
            StartProxy();
        }

        /// <summary>
        /// Only checks that some process holds the PID, not that the process is websockify.
        /// </summary>
        private bool IsRunning(int pid)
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


    }
}
