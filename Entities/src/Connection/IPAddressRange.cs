using System.Net;

namespace Entities.Connection
{
	/// <summary>
	/// Utility defines a range of IP addresses.
	/// </summary>
	public class IPAddressRange
	{
		/// <summary>
		/// Minimum value.
		/// </summary>
		readonly int _startAddressInt;
		/// <summary>
		/// Maximum value.
		/// </summary>
		readonly int _endAddressInt;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="start">First address in the range.</param>
		/// <param name="end">Last address in the range.</param>
		public IPAddressRange(IPAddress start, IPAddress end)
		{
			_startAddressInt = NetworkHelper.ConvertToInt(start);
			_endAddressInt = NetworkHelper.ConvertToInt(end);
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public IPAddressRange(string start, string end)
			: this(IPAddress.Parse(start), IPAddress.Parse(end))
		{
		}

		/// <summary>
		/// Determines if the specified IPAddress is within this range (inclusive).
		/// </summary>
		/// <param name="ipAddress">IPAddress to check.</param>
		/// <returns>True if the address is in the range.</returns>
		public bool Contains(IPAddress ipAddress)
		{
			var addressInt = NetworkHelper.ConvertToInt(ipAddress);
			// Both ends are inclusive. If end is below start, no address matches.
			return addressInt >= _startAddressInt && addressInt <= _endAddressInt;
		}
	}
}
