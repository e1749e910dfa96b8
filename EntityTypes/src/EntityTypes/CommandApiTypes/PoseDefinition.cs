/*
 * Enums that Json.NET writes as the lowercase EnumMember strings, e.g. Local writes as "local" and
 * LocalReference as "localref".
 */
using MessagePack;
using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using EntityTypes.Enums;

namespace EntityTypes.CommandApiTypes
{
		[JsonConverter(typeof(StringEnumConverter))]
		public enum PoseInputMode
		{
				[EnumMember(Value = "definition")]
				Definition,
				[EnumMember(Value = "motion")]
				Motion,
				[EnumMember(Value = "reference")]
				Reference
		}

		[JsonConverter(typeof(StringEnumConverter))]
		public enum PoseCoordSpace
		{
				[EnumMember(Value = "world")]
				World,
				[EnumMember(Value = "local")]
				Local,
				[EnumMember(Value = "localref")]
				LocalReference,

				/// <summary>
				/// These aliases equal World and LocalReference, so code cannot tell them apart.
				/// </summary>
				Global = World,
				DeltaReference = LocalReference
		}
}
