/*
 * Reads AgentSettings from settings.json in the given folder once, at construction, and hands it
 * out through SettingsItem. A missing or unreadable file throws from the constructor, so Program
 * cannot be built without it.
 */
using System.IO;
using Newtonsoft.Json;

namespace Agent.Modules.Settings
{
    /// <summary>
    /// The agent's settings, read once from settings.json in ConfigRoot, the folder that also
    /// holds the saved LastProcessResult files.
    /// </summary>
    public class SettingsService
    {
        public SettingsService(string configRoot)
        {
            ConfigRoot = configRoot;
            Settings = new SettingsItem<AgentSettings>(JsonConvert.DeserializeObject<AgentSettings>(File.ReadAllText(Path.Combine(configRoot, "settings.json"))));
        }

        public string ConfigRoot { get; }

        public SettingsItem<AgentSettings> Settings { get; }
    }

    public class SettingsItem<T>
    {
        private readonly T _item;

        public SettingsItem(T item)
        {
            _item = item;
        }

        /// <summary>
        /// Item returns the same instance on every call, so a change made through it is seen by
        /// every holder, and nothing rereads the file.
        /// </summary>
        public T Item() => _item;
    }

    public class AgentSettings
    {
        public string BuildsPath { get; set; }
        public string SteamVRServerPath { get; set; }
        public bool EnableFtpLogs { get; set; }
        public bool IncludeCrashes { get; set; }
        public bool OnlyLatestLogs { get; set; }
        public string FtpLogsHost { get; set; }
        public int FtpLogsPort { get; set; }
        public string FtpLogsLogin { get; set; }
        public string FtpLogsPassword { get; set; }
        public string FtpLogsPath { get; set; }
        public int DelayBeforeRemoveLogArchiveInSeconds { get; set; }
        public string WebSockifyPath { get; set; }
        public int VNCPort { get; set; }
        /// <summary>
        /// These are the two websocket ports for the VNC proxies. The tests check that both accept
        /// connections and that both do so again after one proxy dies.
        /// </summary>
        public int VNCWebSocketPortPermanent { get; set; }
        public int VNCWebSocketPortTemporary { get; set; }
    }
}
