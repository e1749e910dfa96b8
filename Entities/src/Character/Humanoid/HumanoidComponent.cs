/*
 * Adds humanoid-skeleton helpers and the exception raised when a humanoid component is absent.
 * CopySkeletonSizeOf poses both skeletons in their reference pose, moves each of the target's
 * bones to the source's layout relative to the hips, optionally matches head scale, and then saves
 * the result as the target's new reference pose. MapSkeletonTemplate reads a JSON skeleton
 * template, inverts it, and fills a map from bone entity GUIDs to template bone names.
 * AreRequiredBonesMapped checks that a character view has its spine chain mapped, using a
 * different set of required bones for each supported view type.
 */
using System;
using Entities;
using Entities.Components;
using System.Collections.Generic;
using System.Numerics;
using EntityTypes.Animation;
using Entities.Enumerators;
using System.Linq;
using MessagePack;
using Serilog;
using Entities.Abstractions.Helper;
using EntityMathematics.Extensions;
using System.Text;
using EntitiesResources;
using Entities.Components.Reference;
using Newtonsoft.Json;

namespace Entities.Character.Humanoid
{
    /// <summary>
    /// Standard exception constructors, including the protected serialization constructor used by
    /// binary serialization.
    /// </summary>
    [Serializable]
    public class HumanoidComponentNotFoundException : Exception
    {
        public HumanoidComponentNotFoundException() { }
        public HumanoidComponentNotFoundException(string message) : base(message) { }
        public HumanoidComponentNotFoundException(string message, Exception inner) : base(message, inner) { }
        protected HumanoidComponentNotFoundException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    public static class HumanoidExtensions
    {
        public static readonly ILogger _logger = Logger.GetLogger().ForContext(typeof(HumanoidExtensions));
        /// <summary>
        /// Both skeletons must be in their reference pose before any positions are read, so that
        /// model positions are compared between matching poses. Bones are visited by enum value
        /// from 0 up to 68 (61 base plus 8 roll), and any bone that is missing on either side is
        /// skipped.
        /// </summary>
        public static void CopySkeletonSizeOf(this HumanoidComponent target, HumanoidComponent source, bool scaleHead = true)
        {
            // Passing a null source, or the target itself, does nothing.
            if (source == null || target == source) return;

            target.RestoreToReferencePose();
            source.RestoreToReferencePose();

            // Placing the target's hips first makes l.position, which is read later, reflect the
            // hips after the move.
            target.hip.entity.transform.SetModelPosition(source.hip.entity.transform.modelPosition);

            var l = target.GetBoneEntity(HumanBodyBone.Hips).transform;
            var r = source.GetBoneEntity(HumanBodyBone.Hips).transform;

            for (int i = 0; i < HumanBodyPose.BONES_BASE_COUNT + HumanBodyPose.BONES_ROLL_COUNT; i++)
            {
                HumanBodyBone bone = (HumanBodyBone)i;

                var targetEntity = target.GetBoneEntity(bone)?.transform;
                var sourceEntity = source.GetBoneEntity(bone)?.transform;

                if (targetEntity == null || sourceEntity == null) continue;

                // IMPORTANT: 
                // We may have a the PIvotPositionOffsetComponent, which we need to subtract from the calculated offset
                // Otherwise SetModelPosition does not work

                var posOffeComponent = targetEntity.entity.GetComponent<PositionOffsetComponent>();
                if(posOffeComponent == null)
                {
                    // If we don't have any offset, we just set model position (Fast and good)
                    targetEntity.SetModelPosition(sourceEntity.modelPosition);
                } else
                {
                    // if we have an pivot offset, we need to do it the hard way, because SetModelPosition with pivot offset fails always
                    var newWorldPos = sourceEntity.position - r.position + posOffeComponent.LocalPosition;
                    newWorldPos += l.position;

                    targetEntity.SetWorldPosition(newWorldPos);
                }                

                if (bone == HumanBodyBone.Head && scaleHead)
                {
                    var tarScale = targetEntity.lossyScale.X;
                    var ssScale = sourceEntity.lossyScale.X;
                    // Dividing by tarScale/ssScale multiplies the local scale by ssScale/tarScale.
                    // Only the X axis of the lossy scale is compared, but the factor applies to
                    // every axis. Example: target 2, source 1 halves the head's local scale.
                    targetEntity.localScale /= (1.0f / ssScale * tarScale);
                }
            }

            // The copied layout becomes the pose that later RestoreToReferencePose calls return
            // to.
            target.SetAsReferencePose();
        }

        /// <summary>
        /// The template JSON is a flat string-to-string object, and it is inverted so that its
        /// values become lookup keys. Entries with an empty key or an empty value are dropped.
        /// Dictionary.Add throws if two template entries share a value, or if a GUID is already
        /// present in the map that was passed in.
        /// </summary>
        public static void MapSkeletonTemplate(HumanoidComponent humanoid,
            SkeletonTemplateResource.SkeletonTemplateType templateTarget,
            Dictionary<Guid, string> map)
        {
            // Copy GUIDs (addition to match_map_by_names)
            var templateBytes = SkeletonTemplateResource.GetSkeletonTemplate(templateTarget);
            string templateStr = Encoding.ASCII.GetString(templateBytes);
            Dictionary<string, string> attrmap_sample = JsonConvert.DeserializeObject<Dictionary<string, string>>(templateStr);

            Dictionary<string, string> attrMap = new Dictionary<string, string>();

            foreach (var pair in attrmap_sample)
            {
                if (pair.Value.Length == 0 ||
                    pair.Key.Length == 0)
                    continue;
                attrMap.Add(pair.Value, pair.Key);
            }

            // Additional to the original anim-studio plugin, dealing with the root-node of the expert template

            Entity sblGuyRoot = null;

            if (attrMap.ContainsKey("ROOT") &&
                (sblGuyRoot = humanoid.GetBoneEntity(HumanBodyBone.Hips).parent) != null)
            {
                map.Add(sblGuyRoot.guid, attrMap["ROOT"]);
            }

            for (int i = 0; i < HumanBodyPose.BONES_BASE_COUNT + HumanBodyPose.BONES_ROLL_COUNT; ++i)
            {
                HumanBodyBone boneKey = (HumanBodyBone)i;

                if (humanoid.GetBoneEntity(boneKey) == null) continue;

                // Template values must equal HumanBodyBone member names exactly, for example
                // "LeftUpperArm". A bone that is mapped on the humanoid but absent from the
                // template is only logged.
                string bName = Enum.GetName(typeof(HumanBodyBone), boneKey);

                if (attrMap.ContainsKey(bName))
                {
                    string templateName = attrMap[bName];

                    map.Add(humanoid.GetBoneEntity(boneKey).guid, templateName);
                }
                else
                {
                    _logger.Warning("Missing mapped name for the bone " + bName);
                }
            }
        }

        /// <summary>
        /// A null view throws ArgumentNullException, and any view type not listed below throws
        /// NotSupportedException. Each check short-circuits at the first unmapped bone.
        /// </summary>
        public static bool AreRequiredBonesMapped(this ICharacterView characterView)
        {
            if (characterView == null)
            {
                throw new ArgumentNullException(nameof(characterView));
            }

            switch (characterView)
            {
                // Besides hips, spine, neck and head, this type also requires TryGetEndOfSpine to
                // succeed.
                case CharacterRepresentation.HumanIKCharacterRepresentation
                    .HumanIKCharacterRepresentationView humanIkCharacterView:
                {
                    // https://docs.unity3d.com/Manual/InverseKinematics.html
                    return humanIkCharacterView.IsBoneMapped(CharacterRepresentation.HumanIKCharacterRepresentation
                               .HumanIKBone
                               .Hips)
                           && humanIkCharacterView.IsBoneMapped(CharacterRepresentation.HumanIKCharacterRepresentation
                               .HumanIKBone
                               .Spine)
                           && humanIkCharacterView.IsBoneMapped(CharacterRepresentation.HumanIKCharacterRepresentation
                               .HumanIKBone
                               .Neck)
                           && humanIkCharacterView.IsBoneMapped(CharacterRepresentation.HumanIKCharacterRepresentation
                               .HumanIKBone
                               .Head)
                           && humanIkCharacterView.TryGetEndOfSpine(out _);
                }
                // This view requires Chest as well, but it has no end-of-spine check.
                case CharacterRepresentation.BaseDirectCharacterRepresentation.CustomCharacterRepresentationView
                    customCharacterView:
                {
                    return customCharacterView.IsBoneMapped(HumanBodyBone.Hips)
                           && customCharacterView.IsBoneMapped(HumanBodyBone.Spine)
                           && customCharacterView.IsBoneMapped(HumanBodyBone.Chest)
                           && customCharacterView.IsBoneMapped(HumanBodyBone.Neck)
                           && customCharacterView.IsBoneMapped(HumanBodyBone.Head);
                }
                // Uses this representation's own bone names (pelvis, spine_01, neck_01, head) and
                // also requires the end-of-spine lookup to succeed.
                case CharacterRepresentation.UnrealEngineCharacterRepresentation.UnrealEngineV5CharacterRepresentationView
                    unrealEngine5:
                {
                    return unrealEngine5.IsBoneMapped(CharacterRepresentation.UnrealEngineCharacterRepresentation.Bones
                               .pelvis)
                           && unrealEngine5.IsBoneMapped(CharacterRepresentation.UnrealEngineCharacterRepresentation
                               .Bones
                               .spine_01)
                           && unrealEngine5.IsBoneMapped(CharacterRepresentation.UnrealEngineCharacterRepresentation
                               .Bones
                               .neck_01)
                           && unrealEngine5.IsBoneMapped(CharacterRepresentation.UnrealEngineCharacterRepresentation
                               .Bones
                               .head)
                           && unrealEngine5.TryGetEndOfSpine(out _);
                }
                default:
                    throw new NotSupportedException(
                        $"Unsupported type of {nameof(ICharacterView)} '{characterView.GetType()}'");
            }
        }
    }
}
