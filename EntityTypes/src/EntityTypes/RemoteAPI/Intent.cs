/*
 * Two enums, message intents and payload kinds, each numbered from 0 in declaration order and
 * ending with Unknown.
 */
using System;
using EntityTypes.LiveInputFrames;
using MessagePack;
using Newtonsoft.Json.Linq;

namespace EntityTypes.RemoteAPI
{
		public enum Intent
	{
				PairStart,
				PairAck,
				PairComplete,
				PairDenied,
				KeepAlive,
				Unpair,
				Broadcast,
				BroadcastStopped,
				FaceData,
				Unknown,
	}

				public enum PayloadType
	{
				Ping,
				Face,
				Intent,
				Guid,
				Endpoint,
				ConnectionDetails,
				Unknown,
	}
}
