/*
 * Stores an actor's body measurements and uses them to resize a humanoid skeleton. Initialization
 * first restores the entity's Newton skeleton from a cached default hierarchy. It then pairs each
 * humanoid bone with a ScalableBone, measures default bone lengths from the calibration pose and
 * captures the finger chains in ScaleableHand structs. Applying the profile turns the measurements
 * into target bone lengths through the Body struct, then sets hip height, bone local scales and
 * finger scales, and raises onApplyProfileToSkeleton. Apply and CopyLengthsToNewton do nothing
 * until initialization has completed, so Init or OnDeserialize must run first; the Newton,
 * humanoid and reference transform are looked up lazily and cached.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Numerics;

using MessagePack;
using Newtonsoft.Json;
using Serilog;

using EntityMathematics;
using EntityMathematics.Extensions;

using Entities.Abstractions;

using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;

using Entities.Pipeline;
using Entities.Persistence;
using Entities.Helper;
using Entities.Synchronization;
using Entities.Connection;
using Entities.Components.Reference;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;

namespace Entities.Components
{
    /// <summary>
    /// Members marked Key are serialized by MessagePack under those string keys; IgnoreMember
    /// members are runtime state that is rebuilt after deserialization through OnDeserialize.
    /// </summary>
    [MessagePackObject]
    public class ActorProfileComponent : EntityComponent, IDeserializerHandler, IHaveActorDimensions, ISynchronizedMemberPathSegment
    {
        private static readonly ILogger s_logger = Entities.Abstractions.Helper.Logger.GetLogger<ActorProfileComponent>();

        [IgnoreMember] public override string FriendlyName => "Actor Profile";
        /// <summary>
        /// Shared by every instance and filled on the first RevertNewtonTransforms call; its first
        /// root entity's first child is the reference hierarchy copied onto each Newton skeleton.
        /// </summary>
        private static World s_defaultNewtonWorld;
        /// <summary>
        /// Vector in the chest bone's local space; SetLengthsOnSkeleton transforms it by the chest
        /// bone and uses half its world length when it scales the shoulders.
        /// </summary>
        [IgnoreMember] private static Vector3 s_shoulderWidthAxis = new Vector3(0.13999999f, -2.1139495E-08f, 1.3411044E-07f);
        /// <summary>
        /// Used as the Syncable key of SetFromActorProfileData; nameof keeps the key equal to the
        /// method name if the method is renamed.
        /// </summary>
        public const string SET_FROM_ACTOR_PROFILE_DATA = nameof(SetFromActorProfileData);

        /// <summary>
        /// Defaults to opaque white and is replaced as a whole by SetFromActorProfileData.
        /// </summary>
        [Key("Color"), ExposedProperty("Color")]
        public Color color = new Color(1.0f, 1.0f, 1.0f, 1.0f);

        [Key("TotalHeight"), ExposedProperty("Total Height")]
        public float totalHeight;

        [Key("ShoulderHeight"), ExposedProperty("Shoulder Height")]
        public float shoulderHeight;

        /// <summary>
        /// Serialized under "HipHeight" while hipHeight uses "HipHeight2". BodyHandle derives the
        /// back, head, neck and thigh lengths from this thigh-pivot value, not from hipHeight.
        /// </summary>
        [Key("HipHeight")]
        public float hipHeight_thighPivot;

        [Key("HipHeight2"), ExposedProperty("Hip Height2")]
        public float hipHeight;

        /// <summary>
        /// Serialized under "HipWidth". BodyHandle uses it directly as the hip bone length and,
        /// halved and weighted, as the hip offset.
        /// </summary>
        [Key("HipWidth")]
        public float hipWidth_thighPivots;

        [Key("HipWidth2"), ExposedProperty("Hip Width2")]
        public float hipWidth;

        [Key("ShoulderWidth"), ExposedProperty("Shoulder Width")]
        public float shoulderWidth;

        [Key("ArmSpan"), ExposedProperty("Arm Span")]
        public float armSpan;

        [Key("FootLength"), ExposedProperty("Foot Length")]
        public float footLength;

        [Key("HeelOffset"), ExposedProperty("Heel Offset")]
        public float heelOffset;

        [Key("KneeHeight"), ExposedProperty("Knee Height")]
        public float kneeHeight;

        [Key("ManusLength"), ExposedProperty("Manus Length")]
        public float manusLength;

        [Key("HandWidth"), ExposedProperty("Hand Width")]
        public float handWidth;

        [Key("ThumbLength"), ExposedProperty("Thumb Length")]
        public float thumbLength;

        [Key("IndexFingerLength"), ExposedProperty("Index Finger Length")]
        public float indexFingerLength;

        [Key("MiddleFingerLength"), ExposedProperty("Middle Finger Length")]
        public float middleFingerLength;

        /// <summary>
        /// Alias of middleFingerLength with no storage of its own, so it is not serialized
        /// separately; BodyHandle uses it as the hand bone length.
        /// </summary>
        [IgnoreMember, ExposedProperty("Hand Length")]
        public float HandLength { get => middleFingerLength; set => middleFingerLength = value; }

        [Key("RingFingerLength"), ExposedProperty("Ring Finger Length")]
        public float ringFingerLength;

        [Key("PinkyFingerLength"), ExposedProperty("Pinky Finger Length")]
        public float pinkyFingerLength;

        [Key("BodyType"), ExposedProperty("Body Type")]
        public ActorProfileHelper.BodyType bodyType;

        [Key("Weight"), ExposedProperty("Weight")]
        public float weight;

        [Key("HasShoes"), ExposedProperty("Has Shoes")]
        public bool hasShoes = false;

        /// <summary>
        /// Backing value for IsEditProfileMode; it is runtime-only and is not serialized.
        /// </summary>
        [IgnoreMember] private bool _isEditProfileModeValue = false;

        [IgnoreMember]
        public bool IsEditProfileMode
        {
            get { return _isEditProfileModeValue; }
            set
            {
                // The value is stored first, so the straight pose is applied only when edit mode
                // is switched on and a NewtonComponent exists; switching it off only stores false.
                _isEditProfileModeValue = value;
                if (_isEditProfileModeValue && newton != null)
                {
                    ApplyStraightPose();
                    // The face mesh reference may be empty, in which case no blendshape reset
                    // happens.
                    newton.faceMeshComponentReference.component?.ResetBlendshapeWeights();
                }
            }
        }

        [IgnoreMember] private NewtonComponent _mNewton = null;

        [IgnoreMember]
        private NewtonComponent newton
        {
            get
            {
                // The lookup is repeated on every access while it returns null; the first non-null
                // result is kept for the component's lifetime.
                if (_mNewton == null) _mNewton = entity.GetComponent<NewtonComponent>();
                return _mNewton;
            }
        }

        [IgnoreMember] private HumanoidComponent _mHumanoid = null;

        [IgnoreMember]
        private HumanoidComponent humanoid
        {
            get
            {
                // Needs a NewtonComponent on the entity, because newton is dereferenced without a
                // null check.
                if (_mHumanoid == null) _mHumanoid = newton.humanoidComponent;
                return _mHumanoid;
            }
        }

        [IgnoreMember] private TransformComponent _mTransform = null;

        [IgnoreMember]
        private TransformComponent transform
        {
            get
            {
                // Reference frame for the neck, head, shoulder and hand endpoint calculations: the
                // parent of the hips bone entity, cached on first use.
                if (_mTransform == null) _mTransform = humanoid.GetBoneEntity(HumanBodyBone.Hips).parent.transform;
                return _mTransform;
            }
        }

        /// <summary>
        /// The component's guid makes the last segment of its synchronization path, and TotalPath
        /// appends it to the entity's path.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => guid.ToString();

        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(new string[] { entity.TotalPath, PathSegment });

        /// <summary>
        /// Casts the index to HumanBodyBone, so callers loop over 0..HumanBodyBone.Total-1 and rely
        /// on each enum value matching its slot in _bones.
        /// </summary>
        protected TransformComponent GetBone(int i)
        {
            return humanoid.GetBoneEntity(((HumanBodyBone)i)).transform;
        }

        // ### Deserialisation

        public void OnDeserialize()
        {
            // Init must come first, because ApplyProfileToSkeleton returns at once while the bones
            // are not initialized.
            Init();
            ApplyProfileToSkeleton();
        }

        // ### Init
        [ExposedMethod]
        public void Init()
        {
            // A non-positive total height is treated as having no profile, so every dimension is
            // reset to the helper's defaults before the bones are measured.
            if (totalHeight <= 0) ActorProfileHelper.ResetDimensionsToDefault(this);
            InitializeBones();
        }

        [ExposedMethod]
        public void ApplyProfileToSkeleton()
        {
            // Returns silently before a successful InitializeBones, when _bones may be unset or
            // only partly paired.
            if (!_initializedBones) { return; }

            // GetLengthsFromProfile writes target lengths into _bones, and SetLengthsOnSkeleton
            // then reads them; listeners are told only after the skeleton has changed.
            GetLengthsFromProfile();
            SetLengthsOnSkeleton();
            onApplyProfileToSkeleton?.Invoke(this, entity);
        }

        /// <summary>
        /// Raised by ApplyProfileToSkeleton with this component as sender and the owning entity as
        /// argument.
        /// </summary>
        public event EventHandler<Entity> onApplyProfileToSkeleton;


        [Syncable(SET_FROM_ACTOR_PROFILE_DATA)]
        public void SetFromActorProfileData(ActorProfileData data)
        {
            // Color is copied as given; each measurement goes through SetDimension, which ignores
            // dimensions it does not handle, and the skeleton is updated once after all values are
            // set.
            color = data.Color;

            foreach (var measurement in data.Measurements)
            {
                SetDimension(measurement.Key, measurement.Value);
            }

            ApplyProfileToSkeleton();
        }


        public void CopyLengthsToNewton(NewtonComponent customNewton)
        {
            // Needs initialized bones, because the bone and hand arrays are filled only during
            // InitializeBones.
            if (!_initializedBones) { return; }

            // copy default lengths from the checked, unscaled newton to the custom one
            HumanoidComponent customHumanoid = customNewton.humanoidComponent;
            // Copies the local position and scale of each paired bone, but not its rotation, onto
            // the bone with the same index in the custom humanoid.
            for (int i = 0; i < _bones.Length; i++)
            {
                // This local variable hides the transform property for the rest of the loop body.
                TransformComponent transform = customHumanoid?.GetBoneEntity((HumanBodyBone)i)?.transform;
                // A missing bone on the custom humanoid is logged and skipped, and the other bones
                // are still copied.
                if (transform == null) { s_logger.Error($"{(HumanBodyBone)i}-custom entity is undefined."); continue; }
                // An unpaired source bone throws inside CopyTo.
                _bones[i].CopyTo(transform);
            }

            // copy hand lengths
            TransformComponent[] myHands = { customHumanoid?.GetBoneEntity(HumanBodyBone.LeftHand)?.transform, customHumanoid?.GetBoneEntity(HumanBodyBone.RightHand)?.transform };
            // Index 0 is the left hand and 1 the right, the same order used for _hands in
            // GetAndInitHandAndFingerLengths.
            int index = 0;
            foreach (var entityHand in myHands)
            {
                // The custom hands must have the same child names as this skeleton. A missing hand
                // is skipped, and a finger slot never filled on this skeleton copies from null
                // transforms.
                if (entityHand == null) { index++; continue; }
                for (int i = 0; i < entityHand.childCount; i++)
                {
                    TransformComponent entityFinger = entityHand.GetChild(i);
                    string name = entityFinger.entity.name;
                    if (name.Contains("Finger"))
                    {
                        // Slots are picked with Contains, so a child name with several of the
                        // digits is copied from each matching slot in turn; slot 0 is copied as a
                        // thumb.
                        if (name.Contains("1")) _hands[index].fingers[0].CopyTo(entityFinger, true);
                        if (name.Contains("2")) _hands[index].fingers[1].CopyTo(entityFinger, false);
                        if (name.Contains("3")) _hands[index].fingers[2].CopyTo(entityFinger, false);
                        if (name.Contains("4")) _hands[index].fingers[3].CopyTo(entityFinger, false);
                        if (name.Contains("5")) _hands[index].fingers[4].CopyTo(entityFinger, false);
                    }
                }
                index++;
            }
        }

        // ### Auto Sizing - via settings measurements

        public void AutoSize()
        {
            // Fills in the dimensions through ActorProfileHelper; it is also called from
            // InitializeBones and from each BodyHandle read.
            ActorProfileHelper.AutoScaleDimensions(this);

            // A non-positive weight becomes the negative of 22 times the height magnitude; for
            // example, a height of 1.8 gives -39.6.
            if (weight <= 0) { weight = -(22 * Math.Abs(totalHeight)); }
        }

        public void GetMinimumMaximum(ActorProfileHelper.Dimension dimension, out float min, out float max)
        {
            ActorProfileHelper.GetDimensionsMinimumMaximum(this, dimension, out min, out max);
        }

        // ### get dimension values

        public float GetDimensionValue(ActorProfileHelper.Dimension dimension)
        {
            // HandLength reads middleFingerLength. Any dimension not listed here throws
            // NotImplementedException, whereas SetDimension ignores it.
            switch (dimension)
            {
                case ActorProfileHelper.Dimension.TotalHeight: return totalHeight;
                case ActorProfileHelper.Dimension.ShoulderHeight: return shoulderHeight;
                case ActorProfileHelper.Dimension.HipHeight: return hipHeight;
                case ActorProfileHelper.Dimension.HipWidth: return hipWidth;
                case ActorProfileHelper.Dimension.HipHeight_ThighPivot: return hipHeight_thighPivot;
                case ActorProfileHelper.Dimension.HipWidth_ThighPivots: return hipWidth_thighPivots;
                case ActorProfileHelper.Dimension.ArmSpan: return armSpan;
                case ActorProfileHelper.Dimension.ShoulderWidth: return shoulderWidth;
                case ActorProfileHelper.Dimension.FootLength: return footLength;
                case ActorProfileHelper.Dimension.HeelOffset: return heelOffset;
                case ActorProfileHelper.Dimension.KneeHeight: return kneeHeight;
                case ActorProfileHelper.Dimension.ManusLength: return manusLength;
                case ActorProfileHelper.Dimension.HandLength: return middleFingerLength;
                case ActorProfileHelper.Dimension.HandWidth: return handWidth;
                case ActorProfileHelper.Dimension.IndexLength: return indexFingerLength;
                case ActorProfileHelper.Dimension.RingLength: return ringFingerLength;
                case ActorProfileHelper.Dimension.PinkyLength: return pinkyFingerLength;
                case ActorProfileHelper.Dimension.ThumbLength: return thumbLength;
                default: throw new NotImplementedException();
            }
        }

        public float GetDimensionValue(ActorProfileHelper.Dimension dimension, out bool isAutosetValue)
        {
            float value = GetDimensionValue(dimension);
            // Whether a value counts as autoset is decided only by ActorProfileHelper from the
            // value itself.
            isAutosetValue = ActorProfileHelper.IsDimensionValueAutoset(value);
            return value;
        }

        public float GetTotalHeight() => GetDimensionValue(ActorProfileHelper.Dimension.TotalHeight);

        // ### set dimension values

        public void SetDimension(ActorProfileHelper.Dimension dimension, float value)
        {
            // Only stores the value, without range checks and without updating the skeleton; call
            // ApplyProfileToSkeleton afterwards to see the change.
            switch (dimension)
            {
                case ActorProfileHelper.Dimension.TotalHeight: totalHeight = value; break;
                case ActorProfileHelper.Dimension.ShoulderHeight: shoulderHeight = value; break;
                case ActorProfileHelper.Dimension.HipHeight: hipHeight = value; break;
                case ActorProfileHelper.Dimension.HipWidth: hipWidth = value; break;
                case ActorProfileHelper.Dimension.ArmSpan: armSpan = value; break;
                case ActorProfileHelper.Dimension.ShoulderWidth: shoulderWidth = value; break;
                case ActorProfileHelper.Dimension.FootLength: footLength = value; break;
                case ActorProfileHelper.Dimension.HeelOffset: heelOffset = value; break;
                case ActorProfileHelper.Dimension.KneeHeight: kneeHeight = value; break;
                case ActorProfileHelper.Dimension.ManusLength: manusLength = value; break;
                case ActorProfileHelper.Dimension.HandLength: middleFingerLength = value; break;
                case ActorProfileHelper.Dimension.HandWidth: handWidth = value; break;
                case ActorProfileHelper.Dimension.IndexLength: indexFingerLength = value; break;
                case ActorProfileHelper.Dimension.RingLength: ringFingerLength = value; break;
                case ActorProfileHelper.Dimension.PinkyLength: pinkyFingerLength = value; break;
                case ActorProfileHelper.Dimension.ThumbLength: thumbLength = value; break;
                case ActorProfileHelper.Dimension.HipHeight_ThighPivot: hipHeight_thighPivot = value; break;
                case ActorProfileHelper.Dimension.HipWidth_ThighPivots: hipWidth_thighPivots = value; break;
                // Dimensions not listed here are ignored with no error.
                default: return;
            }
        }

        // ### SET SKELETON

        public static void RevertNewtonTransforms(NewtonComponent newton)
        {
            // A null Newton does nothing; the default world is fetched once and then reused by
            // every component.
            if (newton == null) { return; }
            if (s_defaultNewtonWorld == null) { s_defaultNewtonWorld = EntityFactory.GetCachedNewtonWorld(); }
            // Both hierarchies need a first child; copying starts there and goes down by child
            // name.
            CopyTransformValuesOfChildren(newton.entity.GetChild(0), s_defaultNewtonWorld.RootEntities[0].GetChild(0));
        }

        /// <summary>
        /// Copies the local position, rotation and scale of a node, then recurses into each
        /// destination child that has a source child of the same name. Destination children without
        /// a match keep their values, and source-only children are ignored.
        /// </summary>
        private static void CopyTransformValuesOfChildren(Entity destination, Entity source)
        {
            destination.transform.localPosition = source.transform.localPosition;
            destination.transform.localRotation = source.transform.localRotation;
            destination.transform.localScale = source.transform.localScale;

            for (int index = 0; index < destination.childCount; index++)
            {
                Entity child = destination.GetChild(index);
                Entity correspondingSourceEntity = source.FindImmediateChild(child.name);
                if (correspondingSourceEntity != null)
                {
                    CopyTransformValuesOfChildren(child, correspondingSourceEntity);
                }
            }
        }

        /// <summary>
        /// Set only at the end of InitializeBones, so any early return there leaves Apply and
        /// CopyLengthsToNewton doing nothing.
        /// </summary>
        [IgnoreMember] private bool _initializedBones = false;

        /// <summary>
        /// Indexed by HumanBodyBone value. Because ScalableBone is a struct, code writes through
        /// _bones[i] so that the stored element changes and not a copy.
        /// </summary>
        [IgnoreMember] private ScalableBone[] _bones;

        protected void InitializeBones()
        {
            // The humanoid check comes before the transforms are reverted, so without a humanoid
            // the skeleton is left untouched.
            if (humanoid == null) return;
            // Measuring starts from the default hierarchy, so scales from an earlier profile do
            // not affect the measured lengths.
            RevertNewtonTransforms(newton);

            // get all bones by id when humanoid reference is defined and check their transforms
            _bones = new ScalableBone[(int)HumanBodyBone.Total];

            // If the calibration transforms cannot be prepared, initialization stops after _bones
            // has been replaced by an array of unpaired bones.
            if (!newton.UpdateCalibrationBoneTransforms())
            {
                s_logger.Error("Failed to prepare calibration bone transforms");
                return;
            }

            for (int i = 0; i < _bones.Length; i++)
            {
                TransformComponent transform = GetBone(i);
                // One missing bone aborts the whole initialization, and bones after it stay
                // unpaired.
                if (transform == null) { s_logger.Error($"{(HumanBodyBone)i}-entity is undefined."); return; };

                _bones[i].SetPairedBone(transform);
            }

            // reset scale of bones, except the head
            foreach (var bone in humanoid.entitybones)
            {
                // Every bone except the head is returned to unit scale before measuring, so
                // lengths are taken at scale one.
                if (bone.Key != HumanBodyBone.Head) bone.Value.entity?.transform.SetLocalScale(System.Numerics.Vector3.One);
            }

            // Lengths are measured before AutoSize and before the flag is set, so the flag only
            // becomes true after a full pass.
            GetAndInitBodyBoneLengths();
            AutoSize();
            _initializedBones = true;
        }

        /// <summary>
        /// Returns the bone's transform in the Newton calibration pose; endpoint and length
        /// measurements use these transforms, not the live bones.
        /// </summary>
        private Transform GetCalibBone(HumanBodyBone bone)
        {
            return newton.GetCalibrationPoseTransform(bone);
        }

        private Transform GetCalibBone(int index)
        {
            return newton.GetCalibrationPoseTransform(((HumanBodyBone)index));
        }

        /// <summary>
        /// Computes the forearm as half of arm span minus shoulder width, less the manus length,
        /// and subtracts it from shoulder height. Example: span 1.8, shoulder width 0.4, manus 0.4
        /// and shoulder height 1.45 give 0.7 - 0.4 = 0.3 and a result of 1.15.
        /// </summary>
        public float GetElbowHeight()
        {
            float armSpanAbs = Mathf.Abs(armSpan);
            float shoulderWidthAbs = Mathf.Abs(shoulderWidth);
            float manusLengthAbs = Mathf.Abs(manusLength);
            float shoulderHeightAbs = Mathf.Abs(shoulderHeight);
            float forearmLength = (armSpanAbs - shoulderWidthAbs) / 2f - manusLengthAbs;
            return shoulderHeightAbs - forearmLength;
        }

        /// <summary>
        /// Half of arm span less shoulder width and both hands. Example: span 1.8, shoulder width
        /// 0.4 and hand 0.19 give (1.8 - 0.4 - 0.38) * 0.5 = 0.51.
        /// </summary>
        public float GetArmLength()
        {
            float armSpanAbs = Mathf.Abs(armSpan);
            float shoulderWidthAbs = Mathf.Abs(shoulderWidth);
            float handLengthAbs = Mathf.Abs(HandLength);
            return (armSpanAbs - shoulderWidthAbs - handLengthAbs - handLengthAbs) * .5f;
        }

        /// <summary>
        /// Element 0 is the left hand and element 1 the right; both are created in
        /// GetAndInitHandAndFingerLengths.
        /// </summary>
        [IgnoreMember] private ScaleableHand[] _hands;

        /// <summary>
        /// Both hand bones must exist, since their children are read without null checks. Only
        /// children whose names contain "Finger" are used, and the digit in the name chooses the
        /// slot; slots that no child matches keep a default struct with no transforms.
        /// </summary>
        private void GetAndInitHandAndFingerLengths() {
            _hands = new ScaleableHand[] {
                new ScaleableHand() { fingers = new ScaleableFingerBones[5] },
                new ScaleableHand() { fingers = new ScaleableFingerBones[5] },
            };
            TransformComponent[] myHands = { GetBone((int)HumanBodyBone.LeftHand), GetBone((int)HumanBodyBone.RightHand) };
            for (int i = 0; i < 2; i++)
            {
                TransformComponent myHand = myHands[i];
                for (int j = 0; j < myHand.childCount; j++)
                {
                    TransformComponent myFinger = myHand.GetChild(j);
                    string name = myFinger.entity.name;
                    if (name.Contains("Finger"))
                    {
                        if (name.Contains("1")) _hands[i].fingers[0] = new ScaleableFingerBones(myFinger, true);
                        if (name.Contains("2")) _hands[i].fingers[1] = new ScaleableFingerBones(myFinger, false);
                        if (name.Contains("3")) _hands[i].fingers[2] = new ScaleableFingerBones(myFinger, false);
                        if (name.Contains("4")) _hands[i].fingers[3] = new ScaleableFingerBones(myFinger, false);
                        if (name.Contains("5")) _hands[i].fingers[4] = new ScaleableFingerBones(myFinger, false);
                    }
                }
                // The per-slot constants replace the length the constructor measured, so finger
                // scaling uses these fixed default lengths.
                for (int j = 0; j < 5; j++) {
                    _hands[i].fingers[j].defaultLength = s_scalableFingerLengths[j];
                }
            }
        }

        /// <summary>
        /// Default bone lengths by HumanBodyBone index. SetLengthsOnSkeleton multiplies them by the
        /// bone's lossy scale, so a zero entry gives a lossy scale of 0 and that bone is never
        /// scaled.
        /// </summary>
        private static readonly float[] s_scalableBonesLengths = {
            0.16199902f, 0.4799912f, // 0 - 1 hips - spine
            0f, 0f,
            0.20150363f, 0.26520085f, // 4 - 5 chest - neck
            0.15419137f, // Head Needed for Calculation even though not scaled
            0.4319998f, 0.43200004f, 0.43300012f, 0.4330003f, 0.25599998f, 0.25599998f, // 7 - 12 thigh - foot
            0f, 0f,
            0.20607771f, 0.20607771f, // 15 - 16 shoulder
            0.27102086f, 0.27102092f, // 17 - 18 upperarm
            0.28299895f, 0.28299922f, // 19 - 20 forearm
            0.18990241f, 0.18990193f // 21 - 22 hand
        };

        /// <summary>
        /// For each paired bone, sets an endpoint in its calibration bone's local space, then
        /// converts it to a world vector whose magnitude becomes the default Length. Bones handled
        /// by no branch keep a zero endpoint, so their length is 0.
        /// </summary>
        private void GetAndInitBodyBoneLengths()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                // Unpaired bones are skipped and keep Length 0, which SetLengthsOnSkeleton also
                // skips.
                if (!_bones[i].IsValid()) continue;
                // The hip endpoint comes from the vector between the two upper-leg calibration
                // points, halved in entity space, converted to world space and doubled again.
                if (i == (int)HumanBodyBone.Hips)
                {
                    Transform leftLeg = GetCalibBone(HumanBodyBone.LeftUpperLeg);
                    Transform rightLeg = GetCalibBone(HumanBodyBone.RightUpperLeg);

                    if (leftLeg != null && rightLeg != null)
                    {
                        System.Numerics.Vector3 legRightToHip = entity.transform.InverseTransformPoint(rightLeg.position);
                        System.Numerics.Vector3 legLeftToHip = entity.transform.InverseTransformPoint(leftLeg.position);
                        System.Numerics.Vector3 hipForwardAxisLocal = legLeftToHip - legRightToHip;
                        hipForwardAxisLocal /= 2f;
                        System.Numerics.Vector3 hipForwardAxis = entity.transform.TransformVector(hipForwardAxisLocal);
                        _bones[i].Endpoint = hipForwardAxis * 2; // can only handle forward axis with positive direction -> workaround: multiply by two
                    }
                    else { return; }
                }
                else if (i == (int)HumanBodyBone.Spine)
                {
                    // Only the vertical offset to the neck is kept, so the spine endpoint points
                    // straight up along its local Y axis.
                    System.Numerics.Vector3 up = GetCalibBone(i).InverseTransformPoint(GetCalibBone((int)HumanBodyBone.Neck).position);
                    _bones[i].Endpoint = new System.Numerics.Vector3(0, up.Y, 0);
                }
                else if (i == (int)HumanBodyBone.Neck)
                {
                    // The neck calibration point is moved to a fixed height of 1.77 in the
                    // reference frame, keeping its X and Z, and the endpoint points there.
                    System.Numerics.Vector3 localCalibargetWorldPos = transform.InverseTransformPoint(GetCalibBone(i).position);
                    System.Numerics.Vector3 realWorldpos = transform.TransformPoint(new System.Numerics.Vector3(localCalibargetWorldPos.X, 1.77f, localCalibargetWorldPos.Z));
                    _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(realWorldpos);
                }
                else if (i == (int)HumanBodyBone.Chest)
                {
                    // The chest is measured to the neck but marked NeverScale, so
                    // SetLengthsOnSkeleton leaves its scale alone.
                    _bones[i].NeverScale = true;
                    int childIndex = (int)ChildofBone((HumanBodyBone)i);
                    _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(GetCalibBone(childIndex).position);
                }
                else if (i == (int)HumanBodyBone.LeftShoulder || i == (int)HumanBodyBone.RightShoulder)
                {
                    int childIndex = (int)ChildofBone((HumanBodyBone)i);
                    // The shoulder's sideways offset in the reference frame is added to the
                    // upper-arm position, so the endpoint reaches past the upper arm by that
                    // offset.
                    System.Numerics.Vector3 shoulderWorldPos = transform.InverseTransformPoint(GetCalibBone(i).position);
                    System.Numerics.Vector3 offsetShoulderWorldPos = transform.TransformVector(new System.Numerics.Vector3(shoulderWorldPos.X, 0, 0));
                    _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(GetCalibBone(childIndex).position + offsetShoulderWorldPos);
                }
                else if (ChildofBone((HumanBodyBone)i) != HumanBodyBone.Hips)
                {
                    // Map it to its corresponding calib entity.
                    int childIndex = (int)ChildofBone((HumanBodyBone)i);
                    _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(GetCalibBone(childIndex).position);
                }
                else
                {
                    // Bones with no mapped child, such as head, feet and hands, are handled case
                    // by case; any other bone reaching here keeps a zero endpoint.
                    switch ((HumanBodyBone)i)
                    {
                        case HumanBodyBone.Head:
                            {
                                // The head is measured like the neck but marked NeverScale.
                                _bones[i].NeverScale = true;
                                System.Numerics.Vector3 localCalibargetWorldPos = transform.InverseTransformPoint(GetCalibBone(i).position);
                                // Convert it into the world space, if the relations hold.
                                System.Numerics.Vector3 realWorldpos = transform.TransformPoint(new System.Numerics.Vector3(localCalibargetWorldPos.X, 1.77f, localCalibargetWorldPos.Z));
                                // Convert it into Calib space.
                                _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(realWorldpos);
                                break;
                            }
                        case HumanBodyBone.LeftFoot:
                        case HumanBodyBone.RightFoot:
                            {
                                // Both limits start at 0, so the foot origin always counts.
                                // Children at local Y -0.1 and 0.05 give an endpoint 0.15 straight
                                // down.
                                float maxY = 0f, minY = 0f;
                                for (int j = 0; j < _bones[i].GetPairedBone().childCount; j++)
                                {
                                    TransformComponent child = _bones[i].GetPairedBone().GetChild(j);
                                    float localY = child.localPosition.Y;
                                    if (localY > maxY) maxY = localY;
                                    if (localY < minY) minY = localY;
                                }
                                _bones[i].Endpoint = -Vector3.UnitY * Math.Abs(maxY - minY);
                                // A foot with a single child uses a fixed downward length instead
                                // of the measured spread; writing through the array element
                                // changes the stored struct.
                                if (_bones[i].GetPairedBone().childCount == 1) _bones[i].Endpoint.Y = -0.256f;
                                break;
                            }
                        case HumanBodyBone.LeftHand:
                        case HumanBodyBone.RightHand:
                            {
                                System.Numerics.Vector3 localCalibargetWorldPos = transform.InverseTransformPoint(GetCalibBone(i).position);
                                // Convert it into the world space, if the relations hold.
                                float handSign = Math.Sign(localCalibargetWorldPos.X);
                                System.Numerics.Vector3 realWorldpos = transform.TransformPoint(new System.Numerics.Vector3(0.95f * handSign, localCalibargetWorldPos.Y, localCalibargetWorldPos.Z));
                                // Convert it into Calib space.
                                _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(realWorldpos);
                                break;
                            }
                    }
                }
                // Length is the world-space magnitude of the endpoint seen from the calibration
                // bone.
                _bones[i].Length = GetCalibBone(i).TransformVector(_bones[i].Endpoint).Magnitude();
            }
            // Finger chains are captured only after every body bone has been measured.
            GetAndInitHandAndFingerLengths();
        }

        private void ApplyStraightPose()
        {
            // Order matters: the pose is set first, the calibration pose is applied to it, and the
            // calibration transforms are refreshed from the result.
            BalancedNewton.SetPose(newton, BalancedNewtonPose.Straight);
            newton.ApplyCalibrationPose();
            newton.UpdateCalibrationBoneTransforms();
        }

        /// <summary>
        /// Function to set the lengths of the Humanoid, according to the computing output data.
        /// </summary>
        private void GetLengthsFromProfile()
        {
            // Reading BodyHandle below also runs AutoSize, so dimensions may change as a side
            // effect of applying the profile.
            if (!_initializedBones) { return; }

            Body body = BodyHandle;

            // Left and right bones receive the same lengths. The chest, head and toes are not set
            // here; the chest and head are NeverScale, and the toes are not scaled.
            SetBoneLength(HumanBodyBone.Hips, body.HipWidth);
            float spineLength = body.LowerBack + body.MiddleBack;
            SetBoneLength(HumanBodyBone.Spine, spineLength);
            //No need to set the length of the chest, as there is no point between Spine and the Neck
            SetBoneLength(HumanBodyBone.Neck, body.Neck + body.Head);
            SetBoneLength(HumanBodyBone.LeftShoulder, body.ShoulderBlade);
            SetBoneLength(HumanBodyBone.LeftUpperArm, body.UpperArm);
            SetBoneLength(HumanBodyBone.LeftLowerArm, body.ForeArm);
            SetBoneLength(HumanBodyBone.LeftHand, body.Hand);

            SetBoneLength(HumanBodyBone.RightShoulder, body.ShoulderBlade);
            SetBoneLength(HumanBodyBone.RightUpperArm, body.UpperArm);
            SetBoneLength(HumanBodyBone.RightLowerArm, body.ForeArm);
            SetBoneLength(HumanBodyBone.RightHand, body.Hand);

            SetBoneLength(HumanBodyBone.LeftUpperLeg, body.ThighLength);
            SetBoneLength(HumanBodyBone.LeftLowerLeg, body.LowerLeg);
            SetBoneLength(HumanBodyBone.RightUpperLeg, body.ThighLength);
            SetBoneLength(HumanBodyBone.RightLowerLeg, body.LowerLeg);

            SetBoneLength(HumanBodyBone.LeftFoot, body.FootLength);
            SetBoneLength(HumanBodyBone.RightFoot, body.FootLength);
            //No need to set the length of the Toes, as there is no point between the Foot and Toes (0 length)
        }

        private void SetLengthsOnSkeleton()
        {
            // set bone lengths
            System.Numerics.Vector3 newPosition = new Vector3(0, LegLength(), 0);
            _bones[(int)HumanBodyBone.Hips].SetLocalPosition(newPosition);
            humanoid.referencePose.HipPosition = newPosition;

            for (int i = 0; i < _bones.Length; i++)
            {
                // Only paired bones with a positive target length that are not marked NeverScale
                // are scaled.
                if (_bones[i].IsValid() && _bones[i].Length > 0 && !_bones[i].NeverScale)
                {
                    // After a reset to unit scale, the lossy scale times the default length is the
                    // bone's current world length; it includes any scale already set on its
                    // ancestors in this loop.
                    _bones[i].SetLocalScale(Vector3.One);
                    float lossyScale = Mathf.Abs(_bones[i].GetPairedBone().lossyScale.X * s_scalableBonesLengths[i]);
                    // Zero-length default entries and values of 10000 or more are skipped, and the
                    // bone stays at unit scale.
                    if (lossyScale > 0 && lossyScale < 10000)
                    {
                        if (i == (int)HumanBodyBone.LeftShoulder || i == (int)HumanBodyBone.RightShoulder) {
                            // shoulders will be weird looking when scaled alot, so we try to compensate this specifically for them by taking into account the shoulderwidth of users
                            float halfOfOriginalshoulderhwidth = _bones[(int)HumanBodyBone.Chest].TransformVector(s_shoulderWidthAxis).Magnitude() * 0.5f;
                            float originalShoulderWidth = (_bones[(int)HumanBodyBone.LeftShoulder].GetPosition() - _bones[(int)HumanBodyBone.RightShoulder].GetPosition()).Magnitude() * 0.5f;
                            float currentActorsHalfofShoulderWidth = Math.Max(0.025f, _bones[i].Length - halfOfOriginalshoulderhwidth);
                            _bones[i].SetLocalScale(Vector3.One / (lossyScale - originalShoulderWidth) * currentActorsHalfofShoulderWidth);
                        }
                        else {
                            // Scale is target over current world length. Example: thigh default
                            // 0.432 at lossy scale 1 with target 0.48 gives about 1.11.
                            _bones[i].SetLocalScale(Vector3.One / lossyScale * _bones[i].Length);
                        }
                    }
                }
            }
            // pose hands and fingers
            for (int i = 0; i < 2; i++) {
                // Fingers are posed before the lengths are set, so scaling starts from a known
                // finger pose.
                SmartGlovesNewtonRelations.PoseFingersInHand(humanoid, IsRight: (i == 1), 0, false);
                // The order thumb, index, middle, ring, pinky matches the finger slots 0 to 4
                // filled from the child names.
                _hands[i].SetLength(new float[] { thumbLength, indexFingerLength, middleFingerLength, ringFingerLength, pinkyFingerLength }, handWidth);
            }
        }

        /// <summary>
        /// Uses the left leg bone lengths plus a foot term from ActorProfileHelper.Relate; the
        /// result sets the hip height.
        /// </summary>
        public float LegLength()
        {
            return _bones[(int)HumanBodyBone.LeftUpperLeg].Length + _bones[(int)HumanBodyBone.LeftLowerLeg].Length + ActorProfileHelper.Relate(footLength, 0.256f, 0.075f);
        }

        private void SetBoneLength(HumanBodyBone bone, float length)
        {
            // Writes through the array element so the stored struct gets the new length.
            _bones[(int)bone].Length = length;
        }

        /// <summary>
        /// Returns for a bone the corresponding bone, that he points to
        /// </summary>
        private HumanBodyBone ChildofBone(HumanBodyBone bone)
        {
            switch (bone)
            {
                case HumanBodyBone.Hips:
                    return HumanBodyBone.Spine;
                case HumanBodyBone.LeftUpperLeg:
                    return HumanBodyBone.LeftLowerLeg;
                case HumanBodyBone.RightUpperLeg:
                    return HumanBodyBone.RightLowerLeg;
                case HumanBodyBone.LeftLowerLeg:
                    return HumanBodyBone.LeftFoot;
                case HumanBodyBone.RightLowerLeg:
                    return HumanBodyBone.RightFoot;
                case HumanBodyBone.Spine:
                    return HumanBodyBone.Chest;
                case HumanBodyBone.Chest:
                    return HumanBodyBone.Neck;
                case HumanBodyBone.Neck:
                    return HumanBodyBone.Head;
                case HumanBodyBone.LeftShoulder:
                    return HumanBodyBone.LeftUpperArm;
                case HumanBodyBone.RightShoulder:
                    return HumanBodyBone.RightUpperArm;
                case HumanBodyBone.LeftUpperArm:
                    return HumanBodyBone.LeftLowerArm;
                case HumanBodyBone.RightUpperArm:
                    return HumanBodyBone.RightLowerArm;
                case HumanBodyBone.LeftLowerArm:
                    return HumanBodyBone.LeftHand;
                case HumanBodyBone.RightLowerArm:
                    return HumanBodyBone.RightHand;
                default:
                    return HumanBodyBone.Hips;
            }
        }
        /// <summary>
        /// Computes the lengths of all available bones for a given profile.
        /// </summary>
        [IgnoreMember]
        private Body BodyHandle
        {
            get
            {
                Body body = new Body();

                AutoSize();

                // has to be corrected to match thigh pivots because ultimate calculations are all based on it
                body.HipWidth = Math.Abs(hipWidth_thighPivots);
                // multiplier based on STD of mean model
                body.Hip = (Math.Abs(hipWidth_thighPivots) / 2) * 1.0473948f;

                // for all following calculations assuming that shoulders are always above the hips
                // lies somewhere between shoulders and hip, but shoulders are most frequently used
                float backlength = (Math.Abs(shoulderHeight) - Math.Abs(hipHeight_thighPivot) - body.Hip) / 0.922156f;
                // relative share in back
                // Head: (totalHeight - hip - back) * 0.6017089f, neck: (totalHeight - hip - back) * 0.39829114f,
                // middle: back * 0.68541f, lower: back * 0.31458998

                float upperbodylength = Math.Abs(totalHeight) - Math.Abs(hipHeight_thighPivot) - body.Hip - backlength;
                body.Head = upperbodylength * 0.6017089f;
                body.Neck = upperbodylength * 0.39829114f;
                body.MiddleBack = backlength * 0.68541f;
                body.LowerBack = backlength * 0.31458998f;
                // multiplier based on STD of mean model
                body.ShoulderBlade = Math.Abs(shoulderWidth) * 0.5f;

                float manusLengthAbs = Math.Abs(manusLength);
                // Manus length covers the forearm and hand. Example: span 1.8, shoulder width 0.4,
                // manus 0.45 and hand 0.19 give an arm of 0.7, an upper arm of 0.25 and a forearm
                // of 0.26.
                float armLength = (Math.Abs(armSpan) - Math.Abs(shoulderWidth)) * 0.5f;
                body.UpperArm = armLength - manusLengthAbs;
                body.ForeArm = manusLengthAbs - Math.Abs(HandLength);
                body.Hand = Math.Abs(HandLength);

                float lowerlegLength = Math.Abs(kneeHeight) - ActorProfileHelper.Relate(footLength, 0.256f, 0.075f);
                // The thigh runs from the thigh-pivot hip height down to the knee, and the lower
                // leg from the knee down to the foot term.
                body.ThighLength = Math.Abs(hipHeight_thighPivot) - Math.Abs(kneeHeight);
                body.LowerLeg = lowerlegLength;

                body.FootLength = Math.Abs(footLength);
                body.FootWidth = Math.Abs(footLength) * 0.25f;

                //Hand Width correction:
                body.HandWidth = handWidth;

                //Scaling of fingers:
                body.Thumb = thumbLength;
                body.IndexFinger = indexFingerLength;
                body.RingFinger = ringFingerLength;
                body.PinkyFinger = pinkyFingerLength;

                body.Weight = weight;
                return body;
            }
        }

        /// <summary>
        /// Struct to store human body data.
        /// </summary>
        private struct Body
        {
            public float Head; // head
            public float Neck; // neck
            public float MiddleBack; // chest
            public float ShoulderBlade; // shoulderWidth
            public float UpperArm; // upperarm
            public float ForeArm; // lowerarm
            public float Hand; // hand
            public float LowerBack; // lowerback
            public float Hip; // hip
            public float HipWidth; // hipWidth
            public float ThighLength; // thighlength
            public float LowerLeg; // lowerlegLength
            public float FootLength; // footlength
            public float FootWidth; // footwidth
            public float HandWidth; // handWidth
            public float Thumb;
            public float IndexFinger;
            /// <summary>
            /// Reads the hand length, in step with the component's HandLength alias of
            /// middleFingerLength.
            /// </summary>
            public float MiddleFinger => Hand;
            public float RingFinger;
            public float PinkyFinger;
            public float Weight; // weight
        }

        /// <summary>
        /// Holds five finger slots, thumb first.
        /// </summary>
        private struct ScaleableHand { 
            private const float DEFAULT_WIDTH = 0.08449090f;
            public ScaleableFingerBones[] fingers;
            public readonly void SetLength(float[] fingerlengths, float width) {
                // The requested width is divided by the default width at the current hand scale
                // taken from slot 0, so slot 0 must hold transforms. Example: width 0.0845 at hand
                // scale 1 gives a factor of about 1.
                float widthFactor = Math.Abs(width) / (DEFAULT_WIDTH * fingers[0].GetHandLossyScale());
                for (int i = 0; i < fingers.Length; i++) {
                    // no Third Finger Joint on our models hand
                    if (i != 2) fingers[i].SetLength(Math.Abs(fingerlengths[i]), widthFactor);
                }
            }
        }

        // ONLY WORKS ON STANDARD JALVORIX BODY MODEL
        private static readonly float[] s_scalableFingerLengths = new float[] { 0.13951795f, 0.18040532f, 0.18930101f, 0.17548174f, 0.1517458f };
        /// <summary>
        /// A more basic scalable Finger class, that scales only using what is provided (meshing indepedent).
        /// </summary>
        private struct ScaleableFingerBones
        {
            // Constructor
            public ScaleableFingerBones(TransformComponent finger, bool isThumb)
            {
                // The finger's parent is taken as the hand, and each level must have a first
                // child. A thumb has three levels below the metacarpal and other fingers four; the
                // measured length adds their local offset magnitudes, but non-thumbs use only the
                // metacarpal's Y offset.
                _isThumb = isThumb;
                _hand = finger.parent;
                _metacarpal = finger; // also called palm
                defaultPosition = _metacarpal.localPosition;
                defaultRotation = _metacarpal.localRotation;
                float lossyScale = 0f;
                if (_isThumb)
                {
                    _proximalPhalanx = finger.entity.GetChild(0).transform;
                    _distalPhalanx = _proximalPhalanx.entity.GetChild(0).transform;
                    _fingerTip = _distalPhalanx.entity.GetChild(0).transform;
                    _medialPhalanx = null;

                    lossyScale += defaultPosition.Magnitude();
                    lossyScale += _proximalPhalanx.localPosition.Magnitude();
                    lossyScale += _distalPhalanx.localPosition.Magnitude();
                    lossyScale += _fingerTip.localPosition.Magnitude();
                }
                else
                {
                    _proximalPhalanx = finger.entity.GetChild(0).transform;
                    _medialPhalanx = _proximalPhalanx.entity.GetChild(0).transform;
                    _distalPhalanx = _medialPhalanx.entity.GetChild(0).transform;
                    _fingerTip = _distalPhalanx.entity.GetChild(0).transform;

                    lossyScale += Math.Abs(defaultPosition.Y);
                    lossyScale += _proximalPhalanx.localPosition.Magnitude();
                    lossyScale += _medialPhalanx.localPosition.Magnitude();
                    lossyScale += _distalPhalanx.localPosition.Magnitude();
                    lossyScale += _fingerTip.localPosition.Magnitude();
                }

                // GetAndInitHandAndFingerLengths replaces this measured value with the fixed
                // per-slot length.
                defaultLength = lossyScale;
                return;
            }

            /// <summary>
            /// Walks the target finger with the same thumb or finger layout, then copies scale,
            /// position and rotation from this finger's hand, metacarpal and phalanges onto the
            /// matching target transforms.
            /// </summary>
            public void CopyTo(TransformComponent finger, bool isThumb)
            {
                CopyTransform(finger.parent, _hand);
                CopyTransform(finger, _metacarpal);
                TransformComponent proximalPhalanx;
                TransformComponent distalPhalanx;
                TransformComponent fingerTip;
                TransformComponent medialPhalanx;
                if (isThumb)
                {
                    // Thumb
                    proximalPhalanx = finger.entity.GetChild(0).transform;
                    distalPhalanx = proximalPhalanx.entity.GetChild(0).transform;
                    fingerTip = distalPhalanx.entity.GetChild(0).transform;
                    medialPhalanx = null;
                }
                else
                {
                    // Normal Finger
                    proximalPhalanx = finger.entity.GetChild(0).transform;
                    medialPhalanx = proximalPhalanx.entity.GetChild(0).transform;
                    distalPhalanx = medialPhalanx.entity.GetChild(0).transform;
                    fingerTip = distalPhalanx.entity.GetChild(0).transform;
                }
                CopyTransform(proximalPhalanx, _proximalPhalanx);
                CopyTransform(distalPhalanx, _distalPhalanx);
                CopyTransform(fingerTip, _fingerTip);
                // For a thumb both medial references are null, so this copy does nothing.
                CopyTransform(medialPhalanx, _medialPhalanx);

                return;
            }

            /// <summary>
            /// The first argument is the one written to; if either side is null, nothing is copied.
            /// </summary>
            private void CopyTransform(TransformComponent dst, TransformComponent src)
            {
                if (dst == null || src == null) return;
                dst.localScale = src.localScale;
                dst.localPosition = src.localPosition;
                dst.localRotation = src.localRotation;
            }

            /// <summary>
            /// Only the X component is read, taking the hand's lossy scale as uniform.
            /// </summary>
            public readonly float GetHandLossyScale() => _hand.lossyScale.X;

            public void SetMetacarpalLocalScale(Vector3 localScale) => _metacarpal.localScale = localScale;

            public void SetMetacarpalLocalRotation(Quaternion localRotation) => _metacarpal.localRotation = localRotation;

            public void SetProximalPhalanxLocalScale(Vector3 localScale) => _proximalPhalanx.localScale = localScale;

            /// <summary>
            /// Sets the world rotation, unlike the other setters here, which set local values.
            /// </summary>
            public void SetProximalPhalanxRotation(Quaternion rotation) => _proximalPhalanx.rotation = rotation;

            /// <summary>
            /// Takes up from the hand's Y axis and forward from the metacarpal's X axis, then looks
            /// along their cross product with that up.
            /// </summary>
            private Quaternion fingerRotation(Quaternion handRotation, Quaternion metacarpalRotation) {
                Vector3 up = handRotation.MultiplyWithVector(Vector3.UnitY);
                Vector3 forward = metacarpalRotation.MultiplyWithVector(Vector3.UnitX);
                Vector3 right = Vector3.Cross(forward, up);
                return QuaternionExtensions.LookRotation(right, up);
            }

            public void SetLength(float newlength, float widthscale)
            {
                // Example: index default 0.18040532 at hand scale 1 and a new length of 0.09 give
                // a metacarpal scale of about 0.499.
                float currentLength = GetHandLossyScale() * defaultLength; // current length is sum of scales of bones in relation to hand size
                float metacarplscale = (1f / currentLength * newlength);
                SetMetacarpalLocalScale(Vector3.One * metacarplscale);
                // The proximal phalanx goes back to unit scale and gets its world rotation after
                // the metacarpal is scaled, so its orientation follows the scaled metacarpal.
                SetProximalPhalanxLocalScale(Vector3.One);
                SetProximalPhalanxRotation(fingerRotation(_hand.rotation, _metacarpal.rotation));
                return;
            }

            private readonly TransformComponent _hand;
            private readonly TransformComponent _metacarpal;
            private readonly TransformComponent _proximalPhalanx;
            private readonly TransformComponent _medialPhalanx;
            private readonly TransformComponent _distalPhalanx;
            private readonly TransformComponent _fingerTip;

            public Vector3 defaultPosition;
            public Quaternion defaultRotation;
            public float defaultLength;
            private readonly bool _isThumb;
        }

        /// <summary>
        /// Endpoint is in the calibration bone's local space and Length is the target world length.
        /// A default instance has no paired transform, so IsValid is false.
        /// </summary>
        private struct ScalableBone
        {
            public Vector3 Endpoint;
            public float Length;
            public bool NeverScale;
            private TransformComponent _bone;

            public readonly bool IsValid() => _bone != null;

            public void SetPairedBone(TransformComponent bone)
            {
                _bone = bone;
            }

            public readonly TransformComponent GetPairedBone() => _bone;

            public readonly Vector3 GetPosition() => _bone.position;

            public readonly Vector3 TransformPoint(Vector3 point) => _bone.TransformPoint(point);

            public readonly Vector3 InverseTransformPoint(Vector3 point) => _bone.InverseTransformPoint(point);

            public readonly Vector3 TransformVector(Vector3 v) => _bone.TransformVector(v);

            public readonly Vector3 InverseTransformVector(Vector3 v) => _bone.InverseTransformVector(v);

            /// <summary>
            /// Marked readonly yet still changes the scene, because it writes to the referenced
            /// transform and not to the struct.
            /// </summary>
            public readonly void SetLocalPosition(Vector3 position)
            {
                _bone.localPosition = position;
            }

            public readonly void SetLocalScale(Vector3 localScale)
            {
                _bone.localScale = localScale;
            }

            /// <summary>
            /// Copies local position and scale only; rotation on the other bone is left unchanged.
            /// </summary>
            public readonly void CopyTo(TransformComponent otherBone)
            {
                otherBone.localPosition = _bone.localPosition;
                otherBone.localScale = _bone.localScale;
            }
        }

    }
}
