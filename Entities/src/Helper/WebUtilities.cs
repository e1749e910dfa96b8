/*
 * IsUrlValid accepts only absolute http or https URIs; the decoder reads Base64 text from bytes
 * using the default encoding, then decodes it to raw bytes.
 */
using System;
using System.Text;

namespace Entities.Helper
{
	public static class WebUtilities
	{
		public static bool IsUrlValid(string urlToCheck)
		{
			return Uri.TryCreate(urlToCheck, UriKind.Absolute, out var uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
		}

		public static byte[] DecodeBase64ByteArrayToByteArray(byte[] base64ByteArray)
		{
			var base64Text = Encoding.Default.GetString(base64ByteArray);
			return Convert.FromBase64String(base64Text);
		}
	}
}
