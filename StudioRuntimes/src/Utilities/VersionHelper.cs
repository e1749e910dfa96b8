/*
 * Returns a copy of a version with its revision set to zero, keeping major, minor and build.
 */
using System;

namespace StudioRuntimes.Utilities
{
    public static class VersionHelper
    {
        public static Version WithoutRevision(this Version version) =>
            new Version(version.Major, version.Minor, version.Build, 0);
    }
}
