/*
 * Face capture source devices. With no EnumMember values, Json.NET writes their plain names, e.g.
 * "FACE_CAPTURE_IOS".
 */
using MessagePack;
using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MessagePack.Formatters;


namespace EntityTypes.LiveInputFrames
{
		[JsonConverter(typeof(StringEnumConverter))]
	public enum FaceCaptureSourceDevice
	{
				GENERIC,

				FACE_CAPTURE_IOS,
				FACE_CAPTURE_ANDROID,
				TwoD,
				JalvorixWearable,
				Apple,
				iPhone,
				Android,
	}
}
