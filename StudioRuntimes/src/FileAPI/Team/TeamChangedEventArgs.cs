/*
 * Event data carrying the team involved in a change; the team is set once, at construction.
 */
using System;
using GarmeDor.models;

namespace StudioRuntimes.FileAPI.Team
{
    public class TeamChangedEventArgs : EventArgs
    {
        public TeamChangedEventArgs(RmpTeam team)
        {
            this.Team = team;
        }

        public RmpTeam Team { get; }
    }
}
