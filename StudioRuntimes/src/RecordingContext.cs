/*
 * Holds optional recording settings, a custom clip name and a folder id, both null unless set.
 */
using System;
using GarmeDor.models.ValueObjects;


namespace StudioRuntimes
{
    public class RecordingContext
    {
        public String   CustomClipName        { get; set; } = null;
        public FolderId FolderId              { get; set; } = null;
    }
}
