/*
 * Read-only view of one sensor reading: an address byte, a hex string, offline and saturation
 * flags, and an EMF residual.
 */
using System.Numerics;
using EntityTypes.Enums;
using MessagePack;


namespace EntityTypes.LiveInputFrames
{
		public interface IMCUSensorData
	{
		byte GetAddress();
		string GetHex();
		bool IsOffline();
		bool GetMagnetometerDisabled();
		bool GetEmfSaturated();
		bool GetGyroscopeSaturated();
		bool GetAccelerometerSaturated();
		float GetEmfResidual();
	}
}
