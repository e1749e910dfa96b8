/*
 * Team tag with a name, a float array colour and an operation string.
 */
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models
{
    public class RmpTeamTag
    {
        public TeamId team_id {get;set;}
        public string tag_id {get;set;}
        public string name {get;set;}
        public float[] color {get;set;}
        public string operation {get;set;}
    }
}
