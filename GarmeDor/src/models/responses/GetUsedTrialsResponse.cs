/*
 * Typed Data for GetUsedTrials: a plain list of strings.
 */
using System.Collections.Generic;

namespace GarmeDor.models.responses
{
    public class GetUsedTrialsResponse
    {
        public List<string> GetUsedTrials;
    }
}
