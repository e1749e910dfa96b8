// Stands in for the device library's FirmwareVersion: a major.minor.patch firmware version.
using System;

namespace DeviceLibrary.Models
{
    public class FirmwareVersion : IComparable<FirmwareVersion>
    {
        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }

        public FirmwareVersion(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        /// <summary>
        /// Reads "1.2.3" (a leading "v" is allowed; a missing patch is 0).
        /// </summary>
        public static bool TryParse(string text, out FirmwareVersion version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text)) return false;

            var parts = text.Trim().TrimStart('v', 'V').Split('.');
            if (parts.Length < 2 || parts.Length > 3) return false;

            var numbers = new int[3];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], out numbers[i]) || numbers[i] < 0) return false;

            version = new FirmwareVersion(numbers[0], numbers[1], numbers[2]);
            return true;
        }

        public int CompareTo(FirmwareVersion other)
        {
            if (other is null) return 1;
            if (Major != other.Major) return Major.CompareTo(other.Major);
            if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
            return Patch.CompareTo(other.Patch);
        }

        public override bool Equals(object obj) => obj is FirmwareVersion other && CompareTo(other) == 0;

        public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);

        public override string ToString() => $"{Major}.{Minor}.{Patch}";
    }
}
