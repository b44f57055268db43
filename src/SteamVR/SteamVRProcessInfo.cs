using Agent.Modules.Settings;

namespace Agent.Modules.SteamVR
{
    /// <summary>
    /// Watches the SteamVR server, so a game's process tree can be killed without it.
    /// </summary>
    public class SteamVRProcessInfo
    {
        public SteamVRProcessInfo(SettingsService settingsService)
        {
            Watcher = new AppProcessWatcher(settingsService.Settings.Item().SteamVRServerPath);
        }

        public AppProcessWatcher Watcher { get; }
    }
}
