/*
 * Wraps an IPAddress so that MessagePack stores only its string form. Setting IPAddress keeps that
 * string in step with the address, and after deserializing, Deserialize must be called to rebuild
 * the address from the string.
 */
using System.Net;
using MessagePack;

namespace Entities.Connection
{
	[MessagePackObject]
	public class SerializableIPAddress
	{
		
		
		[IgnoreMember]
		public IPAddress IPAddress
		{
			get => _containedIPAddress;
			set
			{
				_containedIPAddress = value;
				_serializableStringIPAddress = _containedIPAddress?.ToString();
			}
		}
		
		/// <summary>
		/// Restores the address from its serialized string form.
		/// </summary>
		public void Deserialize()
		{
			// A null, empty or whitespace string leaves the current address unchanged, so the
			// address stays null in that case.
			if (!string.IsNullOrWhiteSpace(_serializableStringIPAddress))
				_containedIPAddress = IPAddress.Parse(_serializableStringIPAddress);
		}

		[Key("serializableStringIPAddress")]
		private string _serializableStringIPAddress = "";
		
		[IgnoreMember]
		private IPAddress _containedIPAddress = null;
	}
}
