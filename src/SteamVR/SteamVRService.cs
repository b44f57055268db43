namespace Agent.Modules.SteamVR
{
    /// <summary>
    /// Handed to CommonProcessBehaviour, which calls nothing on it yet.
    /// </summary>
    public class SteamVRService
    {
    }
}
