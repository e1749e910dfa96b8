using System.ComponentModel;

namespace StudioRuntimes.Managers
{
    /// <summary>
    /// Trials a user or team can start (StartS2TrialSubscriptions); the description is matched
    /// against the trial names the backend lists as used.
    /// </summary>
    public enum TrialTypes
    {
        [Description("s2")]
        S2
    }
}
