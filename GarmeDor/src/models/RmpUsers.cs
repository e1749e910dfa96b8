using System.Collections.Generic;

namespace GarmeDor.models
{
    /// <summary>
    /// The members of a team, as GetTeamDetails returns them.
    /// </summary>
    public class RmpUsers
    {
        public List<RmpUser> Users { get; set; }
    }
}
