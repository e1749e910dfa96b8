using System;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Remote changes were written to the local copy of a team's dashboard.
    /// </summary>
    public class ChangesEventArgs : EventArgs
    {
        public TeamId TeamId { get; }

        public ChangesEventArgs(TeamId teamId)
        {
            TeamId = teamId;
        }
    }
}
