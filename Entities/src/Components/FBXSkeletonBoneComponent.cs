/*
 * Tags an FBX skeleton bone entity with its bone type and size, both serialized and exposed with
 * labels. A new component starts as type None with size 0.
 */
using System;
using EntityTypes.Color;
using Entities.Components.Animation;
using Entities.Helper;
using MessagePack;
using Newtonsoft.Json;
using static Entities.Helper.ActorProfileHelper;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components
{
	/// <summary>
	/// Attached to FBX skeleton bones in order to show information
	/// </summary>
	public class FBXSkeletonBoneComponent : EntityComponent
    {
	    [IgnoreMember]
	    public override string FriendlyName => "FBX Skeleton Bone";

	    [Key("skeletonBoneType")]
	    [ExposedProperty(label: "Bone Type")]
	    public FBXSkeletonBoneType SkeletonBoneType { get; set; } = FBXSkeletonBoneType.None;

	    [Key("skeletonBoneSize")]
	    [ExposedProperty(label: "Bone Size")]
	    public float Size { get; set; } = 0;
    }
}
