/*
 * Builds a map from the bones of an Unreal Engine V5 style rig to entities in a hierarchy, then
 * copies that map onto a HumanoidComponent. GetNewView first finds a pelvis reference entity and a
 * name prefix. It then walks the entities that AllEntitiesInHierarchyEnumerable yields from that
 * reference, recording each non-mesh entity whose name equals a Bones member name with the prefix
 * added. The returned view holds this map and a validity flag. The flag drops to false when no
 * pelvis is found or a bone name is met twice. ApplyRepresentation later assigns a subset of the
 * mapped bones to HumanBodyBone slots and fills Chest from the highest mapped spine bone.
 */
using System;
using System.Collections.Generic;
using Entities.Components;
using Entities.Enumerators;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
    /// <summary>
    /// Holds no per-instance state. Each GetNewView call builds a fresh view with its own map, so
    /// views made from different hierarchies never share entries.
    /// </summary>
    public class UnrealEngineCharacterRepresentation : ICharacterRepresentation
    {
        /// <summary>
        /// List of all the bones that we traverse on the Unreal Engine V5 rig.
        /// Should only contain Unreal Engine V5 Bones
        /// </summary>
        public enum Bones
        {
            /// <summary>
            /// Sentinel that matches no entity: GetNewView skips it while matching names, and
            /// TryGetEndOfSpine returns it when no spine bone is mapped. The other member names are
            /// compared verbatim against entity names, so renaming a member changes which entity it
            /// binds to.
            /// </summary>
            None = -1,
            /// <summary>
            /// Its name is the reference string GetNewView passes to LookForPelvisAndNamespace to
            /// locate the rig and its prefix.
            /// </summary>
            pelvis = 0,
            /// <summary>
            /// spine_01 to spine_05 must stay consecutive and rising: TryGetEndOfSpine checks them
            /// from the top down, and ApplyRepresentation compares the result with spine_03.
            /// </summary>
            spine_01 = 1,
            spine_02 = 2,
            spine_03 = 3,
            spine_04 = 4,
            spine_05 = 5,
            neck_01 = 6,
            neck_02 = 7,
            head = 8,
            clavicle_l = 9,
            upperarm_l = 10,
            lowerarm_l = 11,
            hand_l = 12,
            wrist_inner_l = 13,
            wrist_outer_l = 14,

            /// <summary>
            /// For index, middle, ring and pinky, the metacarpal and the 01, 02 and 03 bones map to
            /// the Metacarpal, Proximal, Intermediate and Distal slots. The thumb has no
            /// metacarpal, so thumb_01 to thumb_03 fill Proximal to Distal.
            /// </summary>
            index_metacarpal_l = 15,
            index_01_l = 16,
            index_02_l = 17,
            index_03_l = 18,
            middle_metacarpal_l = 19,
            middle_01_l = 20,
            middle_02_l = 21,
            middle_03_l = 22,
            thumb_01_l = 23,
            thumb_02_l = 24,
            thumb_03_l = 25,
            pinky_metacarpal_l = 26,
            pinky_01_l = 27,
            pinky_02_l = 28,
            pinky_03_l = 29,
            ring_metacarpal_l = 30,
            ring_01_l = 31,
            ring_02_l = 32,
            ring_03_l = 33,
            /// <summary>
            /// Of the twist bones, only the twist_01 of each upper and lower arm is copied to a
            /// humanoid slot. The twist_02, twistCor, bicep and tricep bones stay mapped in the
            /// view but go unused.
            /// </summary>
            lowerarm_twist_01_l = 34,
            lowerarm_twist_02_l = 35,
            upperarm_twist_01_l = 36,
            upperarm_twistCor_01_l = 37,
            upperarm_twist_02_l = 38,
            upperarm_twistCor_02_l = 39,
            upperarm_tricep_l = 40,
            upperarm_bicep_l = 41,
            clavicle_out_l = 42,
            clavicle_scap_l = 43,

            clavicle_r = 44,
            upperarm_r = 45,
            lowerarm_r = 46,
            hand_r = 47,
            wrist_inner_r = 48,
            wrist_outer_r = 49,

            index_metacarpal_r = 50,
            index_01_r = 51,
            index_02_r = 52,
            index_03_r = 53,
            middle_metacarpal_r = 54,
            middle_01_r = 55,
            middle_02_r = 56,
            middle_03_r = 57,
            thumb_01_r = 58,
            thumb_02_r = 59,
            thumb_03_r = 60,
            pinky_metacarpal_r = 61,
            pinky_01_r = 62,
            pinky_02_r = 63,
            pinky_03_r = 64,
            ring_metacarpal_r = 65,
            ring_01_r = 66,
            ring_02_r = 67,
            ring_03_r = 68,
            lowerarm_twist_01_r = 69,
            lowerarm_twist_02_r = 70,
            upperarm_twist_01_r = 71,
            upperarm_twistCor_01_r = 72,
            upperarm_twist_02_r = 73,
            upperarm_twistCor_02_r = 74,
            upperarm_tricep_r = 75,
            upperarm_bicep_r = 76,
            clavicle_out_r = 77,
            clavicle_scap_r = 78,
            clavicle_pec_r = 79,
            clavicle_pec_l = 80,
            spine_04_latissimus_l = 81,
            spine_04_latissimus_r = 82,

            /// <summary>
            /// Of the leg bones, thigh, calf, foot, ball and the twist_01 bones reach humanoid
            /// slots. twist_02, twistCor and the ankle bones are mapped but not applied.
            /// </summary>
            thigh_r = 83,
            calf_r = 84,
            thigh_twist_01_r = 85,
            thigh_twistCor_01_r = 86,
            thigh_twist_02_r = 87,
            thigh_twistCor_02_r = 88,
            foot_r = 89,
            calf_twist_01_r = 90,
            calf_twist_02_r = 91,
            calf_twistCor_02_r = 92,
            ball_r = 93,
            ankle_fwd_r = 94,
            ankle_bck_r = 95,

            thigh_l = 96,
            calf_l = 97,
            thigh_twist_01_l = 98,
            thigh_twistCor_01_l = 99,
            thigh_twist_02_l = 100,
            thigh_twistCor_02_l = 101,
            foot_l = 102,
            calf_twist_01_l = 103,
            calf_twist_02_l = 104,
            calf_twistCor_02_l = 105,
            ball_l = 106,
            ankle_fwd_l = 107,
            ankle_bck_l = 108,

            /// <summary>
            /// These names start with ik_, so an entity carrying exactly one of them is skipped by
            /// GetNewView and never mapped. With a non-empty prefix the full entity name no longer
            /// starts with ik_, and the bone can be mapped, though ApplyRepresentation still
            /// assigns it no slot.
            /// </summary>
            ik_foot_root = 109,
            ik_foot_l = 110,
            ik_foot_r = 111,
            ik_hand_root = 112,
            interaction = 113,
            center_of_mass = 114

        }

        /// <summary>
        /// Cached once per type. Enum.GetValues and Enum.GetNames return members in the same order,
        /// so index i names the same member in this array and in the name array GetNewView builds.
        /// </summary>
        private static readonly Bones[] s_enumAsArray = (Bones[])Enum.GetValues(typeof(Bones));

        /// <summary>
        /// Result of one scan of a hierarchy. The map is filled by GetNewView, and the view is read
        /// back through the public methods or pushed onto a HumanoidComponent by
        /// ApplyRepresentation.
        /// </summary>
        public class UnrealEngineV5CharacterRepresentationView : ICharacterView
        {
            /// <summary>
            /// This is the root passed to GetNewView, not the pelvis reference found inside it.
            /// ApplyRepresentation starts its HumanoidComponent lookup from here.
            /// </summary>
            private readonly Entity _hierarchy;
            /// <summary>
            /// Holds at most one entity per bone, because GetNewView marks the view invalid and
            /// stops as soon as a bone would be added twice.
            /// </summary>
            internal readonly Dictionary<Bones, Entity> map = new Dictionary<Bones, Entity>();
            /// <summary>
            /// Starts true and can only be switched off. A view that failed may still hold the
            /// bones mapped before the failure.
            /// </summary>
            private bool _isValid = true;

            public UnrealEngineV5CharacterRepresentationView(Entity hierarchy) => _hierarchy = hierarchy;

            public Entity GetHierarchy() => _hierarchy;

            /// <summary>
            /// Counts every mapped bone, including ones ApplyRepresentation skips, such as twist_02
            /// or ankle bones.
            /// </summary>
            public int GetNumberOfBonesMapped() => map.Count;

            internal bool IsBoneMapped(Bones bone) => map.ContainsKey(bone);

            /// <summary>
            /// Uses the dictionary indexer, so an unmapped bone throws KeyNotFoundException. Check
            /// IsBoneMapped first.
            /// </summary>
            internal Entity GetEntity(Bones bone) => map[bone];

            public bool IsValid() => _isValid;

            /// <summary>
            /// No way back to valid exists. A rescan needs a new view from GetNewView.
            /// </summary>
            public void SetIsNotValid() => _isValid = false;

            /// <summary>
            /// Picks the highest-numbered mapped spine bone, even if lower ones are missing. For
            /// example, with spine_01, spine_02 and spine_04 mapped, it returns spine_04.
            /// </summary>
            internal bool TryGetEndOfSpine(out Bones bone)
            {
                // Preset so the out value is None whenever no spine bone is mapped and the method
                // returns false.
                bone = Bones.None;
                if (map.ContainsKey(Bones.spine_05))
                    bone = Bones.spine_05;
                else if (map.ContainsKey(Bones.spine_04))
                    bone = Bones.spine_04;
                else if (map.ContainsKey(Bones.spine_03))
                    bone = Bones.spine_03;
                else if (map.ContainsKey(Bones.spine_02))
                    bone = Bones.spine_02;
                else if (map.ContainsKey(Bones.spine_01))
                    bone = Bones.spine_01;
                return bone != Bones.None;
            }
            
            /// <summary>
            /// Pushes the mapped entities into the HumanoidComponent's bone slots. Validity isn't
            /// checked here, so whatever the map holds is applied. Each mapped bone goes to its own
            /// slot, so the dictionary's iteration order doesn't change the result.
            /// </summary>
            public void ApplyRepresentation()
            {
                // The component is looked up from the stored root. If the lookup returns null, the
                // method throws before any slot is touched.
                HumanoidComponent humanoid = _hierarchy.GetComponentInParent<HumanoidComponent>();
                if(humanoid == null) throw new HumanoidComponentNotFoundException();

                // Bones with no case of their own fall to the default branch and are left out.
                // Slots of unmapped bones are not written by this method.
                foreach (KeyValuePair<Bones, Entity> entry in map)
                {
                    switch (entry.Key)
                    {
                        case Bones.pelvis:
                            humanoid.SetBoneEntityReference(HumanBodyBone.Hips, entry.Value);
                            break;
                        // spine_01 fills Spine here. If it is also the only spine bone mapped, the
                        // step after the loop puts the same entity into Chest.
                        case Bones.spine_01:
                            humanoid.SetBoneEntityReference(HumanBodyBone.Spine,entry.Value);
                            break;
                        // The upper spine bones get no slot in the loop. Chest, Spine02 and
                        // Spine03 are filled after it, once the highest mapped spine bone is
                        // known.
                        case Bones.spine_02:
                        case Bones.spine_03:
                        case Bones.spine_04:
                        case Bones.spine_05:
                            break;
                        case Bones.neck_01:
                            humanoid.SetBoneEntityReference(HumanBodyBone.Neck,entry.Value);
                            break;
                        // Only neck_01 reaches the Neck slot. The second neck bone is mapped but
                        // not applied.
                        case Bones.neck_02:
                            break;
                        case Bones.head:
                            humanoid.SetBoneEntityReference(HumanBodyBone.Head,entry.Value);
                            break;
                        case Bones.clavicle_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftShoulder,entry.Value);
                            break;
                        // The extra clavicle bones are skipped on both sides. Only clavicle_l and
                        // clavicle_r fill the shoulder slots.
                        case Bones.clavicle_out_l:
                        case Bones.clavicle_scap_l:
                            break;
                        case Bones.upperarm_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftUpperArm,entry.Value);
                            break;
                        case Bones.lowerarm_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftLowerArm,entry.Value);
                            break;
                        case Bones.hand_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftHand,entry.Value);
                            break;
                        // Wrist helper bones have no humanoid slot. The hand bone alone fills
                        // LeftHand, and likewise RightHand on the other side.
                        case Bones.wrist_inner_l:
                        case Bones.wrist_outer_l:
                            break;
                        case Bones.clavicle_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightShoulder,entry.Value);
                            break;
                        case Bones.clavicle_out_r:
                        case Bones.clavicle_scap_r:
                            break;
                        case Bones.upperarm_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightUpperArm,entry.Value);
                            break;
                        case Bones.lowerarm_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightLowerArm,entry.Value);
                            break;
                        case Bones.hand_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightHand,entry.Value);
                            break;
                        case Bones.wrist_inner_r:
                        case Bones.wrist_outer_r:
                            break;
                        case Bones.thigh_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftUpperLeg,entry.Value);
                            break;
                        case Bones.calf_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftLowerLeg,entry.Value);
                            break;
                        case Bones.foot_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftFoot,entry.Value);
                            break;
                        // The ball of the foot is what fills the toes slot.
                        case Bones.ball_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftToes,entry.Value);
                            break;
                        case Bones.thigh_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightUpperLeg,entry.Value);
                            break;
                        case Bones.calf_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightLowerLeg,entry.Value);
                            break;
                        case Bones.foot_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightFoot,entry.Value);
                            break;
                        case Bones.ball_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightToes,entry.Value);
                            break;
                        case Bones.thumb_01_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftThumbProximal,entry.Value);
                            break;
                        case Bones.thumb_02_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftThumbIntermediate,entry.Value);
                            break;
                        case Bones.thumb_03_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftThumbDistal,entry.Value);
                            break;
                        case Bones.index_metacarpal_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftIndexMetacarpal,entry.Value);
                            break;
                        case Bones.index_01_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftIndexProximal,entry.Value);
                            break;
                        case Bones.index_02_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftIndexIntermediate,entry.Value);
                            break;
                        case Bones.index_03_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftIndexDistal,entry.Value);
                            break;
                        case Bones.middle_metacarpal_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftMiddleMetacarpal,entry.Value);
                            break;
                        case Bones.middle_01_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftMiddleProximal,entry.Value);
                            break;
                        case Bones.middle_02_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftMiddleIntermediate,entry.Value);
                            break;
                        case Bones.middle_03_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftMiddleDistal,entry.Value);
                            break;
                        case Bones.ring_metacarpal_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftRingMetacarpal,entry.Value);
                            break;
                        case Bones.ring_01_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftRingProximal,entry.Value);
                            break;
                        case Bones.ring_02_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftRingIntermediate,entry.Value);
                            break;
                        case Bones.ring_03_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftRingDistal,entry.Value);
                            break;
                        case Bones.pinky_metacarpal_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftLittleMetacarpal,entry.Value);
                            break;
                        case Bones.pinky_01_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftLittleProximal,entry.Value);
                            break;
                        case Bones.pinky_02_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftLittleIntermediate,entry.Value);
                            break;
                        case Bones.pinky_03_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftLittleDistal,entry.Value);
                            break;
                        case Bones.thumb_01_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightThumbProximal,entry.Value);
                            break;
                        case Bones.thumb_02_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightThumbIntermediate,entry.Value);
                            break;
                        case Bones.thumb_03_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightThumbDistal,entry.Value);
                            break;
                        case Bones.index_metacarpal_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightIndexMetacarpal,entry.Value);
                            break;
                        case Bones.index_01_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightIndexProximal,entry.Value);
                            break;
                        case Bones.index_02_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightIndexIntermediate,entry.Value);
                            break;
                        case Bones.index_03_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightIndexDistal,entry.Value);
                            break;
                        case Bones.middle_metacarpal_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightMiddleMetacarpal,entry.Value);
                            break;
                        case Bones.middle_01_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightMiddleProximal,entry.Value);
                            break;
                        case Bones.middle_02_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightMiddleIntermediate,entry.Value);
                            break;
                        case Bones.middle_03_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightMiddleDistal,entry.Value);
                            break;
                        case Bones.ring_metacarpal_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightRingMetacarpal,entry.Value);
                            break;
                        case Bones.ring_01_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightRingProximal,entry.Value);
                            break;
                        case Bones.ring_02_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightRingIntermediate,entry.Value);
                            break;
                        case Bones.ring_03_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightRingDistal,entry.Value);
                            break;
                        case Bones.pinky_metacarpal_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightLittleMetacarpal,entry.Value);
                            break;
                        case Bones.pinky_01_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightLittleProximal,entry.Value);
                            break;
                        case Bones.pinky_02_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightLittleIntermediate,entry.Value);
                            break;
                        case Bones.pinky_03_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightLittleDistal,entry.Value);
                            break;
                        // Only the first twist bone of each limb segment is applied, to the T1
                        // slots.
                        case Bones.upperarm_twist_01_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftBUpperArmT1,entry.Value);
                            break;
                        case Bones.lowerarm_twist_01_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftBLowerArmT1,entry.Value);
                            break;
                        case Bones.upperarm_twist_01_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightBUpperArmT1,entry.Value);
                            break;
                        case Bones.lowerarm_twist_01_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightBLowerArmT1,entry.Value);
                            break;
                        case Bones.thigh_twist_01_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftBUpperLegT1,entry.Value);
                            break;
                        case Bones.calf_twist_01_l:
                            humanoid.SetBoneEntityReference(HumanBodyBone.LeftBLowerLegT1,entry.Value);
                            break;
                        case Bones.thigh_twist_01_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightBUpperLegT1,entry.Value);
                            break;
                        case Bones.calf_twist_01_r:
                            humanoid.SetBoneEntityReference(HumanBodyBone.RightBLowerLegT1,entry.Value);
                            break;
                        // interaction and center_of_mass are named here but deliberately assigned
                        // nothing.
                        case Bones.interaction:
                            break;
                        case Bones.center_of_mass:
                            break;
                        // Catches every bone without its own case: the twist_02 and twistCor
                        // bones, bicep, tricep, pec, latissimus, ankle and ik bones.
                        default:
                            break;
                    }
                }

                // Runs after the loop. For example, with spine_01 to spine_03 mapped, Chest and
                // Spine03 both get spine_03's entity, and Spine02 gets spine_02's. With only
                // spine_01 and spine_02 mapped, Chest gets spine_02 and neither Spine02 nor
                // Spine03 is written.
                if (TryGetEndOfSpine(out Bones mappedSpine))
                {
                    humanoid.SetBoneEntityReference(HumanBodyBone.Chest,GetEntity(mappedSpine));
                    // When the end of the spine is spine_03 or later, spine_02 and spine_03, where
                    // mapped, also fill the humanoid's Spine02 and Spine03 slots. The comparison relies on the
                    // enum values rising from spine_01 to spine_05.
                    if (mappedSpine >= Bones.spine_03)
                    {
                        // Each slot is guarded separately because the end of the spine can be
                        // spine_04 or spine_05 while spine_02 or spine_03 is missing.
                        if (IsBoneMapped(Bones.spine_02))
                            humanoid.SetBoneEntityReference(HumanBodyBone.Spine02,GetEntity(Bones.spine_02));
                        if (IsBoneMapped(Bones.spine_03))
                            humanoid.SetBoneEntityReference(HumanBodyBone.Spine03,GetEntity(Bones.spine_03));
                    }
                }
            }
        }
        
        /// <summary>
        /// The interface version forwards to the public method so callers holding the concrete type
        /// get the view type with its internal map.
        /// </summary>
        ICharacterView ICharacterRepresentation.GetNewView(Entity hierarchy) => GetNewView(hierarchy);
        
        /// <summary>
        /// Never returns null. A missing pelvis or a repeated bone name gives back a view whose
        /// IsValid is false instead.
        /// </summary>
        public UnrealEngineV5CharacterRepresentationView GetNewView(Entity hierarchy)
        {
            // The only input that throws. Every other failure is reported through the view's
            // validity flag.
            if (hierarchy == null) throw new ArgumentNullException(nameof(hierarchy));

            // our way to know this is the entity containing the joints we want to access
            string referenceName = Enum.GetName(typeof(Bones), Bones.pelvis);
            (Entity reference, string _namespace) = 
                BaseDirectCharacterRepresentation.LookForPelvisAndNamespace(hierarchy,referenceName);

            // The view keeps the original hierarchy, while scanning starts from the pelvis
            // reference found inside it.
            UnrealEngineV5CharacterRepresentationView view = new UnrealEngineV5CharacterRepresentationView(hierarchy);

            // Without a pelvis reference no names can be matched, so an empty invalid view is
            // returned.
            if (reference == null)
            {
                view.SetIsNotValid();
                return view;
            }

            // Index i here names the same member as s_enumAsArray[i], and the matching below
            // depends on that pairing.
            string[] enumAsStringArray = Enum.GetNames(typeof(Bones));
            
            // Each yielded entity is matched against at most one bone. The inner loop breaks after
            // the first hit.
            foreach (Entity child in new AllEntitiesInHierarchyEnumerable(reference))
            {
                // Entities carrying a MeshComponent are never treated as bones, even if their name
                // matches a bone name.
                if(child.GetComponent<Components.MeshComponent>() != null)
                    continue;
                
                for (int i = 0; i < s_enumAsArray.Length; i++)
                {
                    // The scan tries every member in order until a name matches, so each entity
                    // costs up to one comparison per bone.
                    Bones bone = s_enumAsArray[i];
                    if (bone == Bones.None)
                        continue;

                    // i do this because the reference gizmo is called  ik_foot_root and its joints also have the prefix ik_,
                    // so if I that a joint is a child of a entity called ik_foot_root, it is correct that it's called ik_* without
                    // the namespace prefix
                    if(child.name.StartsWith("ik_"))
                        break;
                    
                    // Names are compared whole. With a prefix of Rig_, only an entity named
                    // exactly Rig_pelvis binds to pelvis; one named Rig_pelvis_1 binds to nothing.
                    string childName = child.name;
                    // An empty or null prefix from LookForPelvisAndNamespace means the bare member
                    // name is expected.
                    string expectedName =  string.IsNullOrEmpty(_namespace) ? enumAsStringArray[i] : _namespace + enumAsStringArray[i];
                    
                    // CompareTo returns 0 only when the two names are judged equal.
                    if (childName.CompareTo(expectedName) == 0)
                    {
                        // A second entity with the same bone name makes the rig ambiguous. The
                        // view is marked invalid and returned at once, keeping only the bones
                        // mapped so far.
                        if (view.map.ContainsKey(bone))
                        {
                            view.SetIsNotValid();
                            return view;
                        }
                        
                        view.map.Add(bone, child);
                        // Moves on to the next entity once a bone is found, since one entity can
                        // carry only one name.
                        break;
                    }
                }
            }
            
            // A view that reaches here stays valid even if it mapped few bones.
            // GetNumberOfBonesMapped shows how many matched.
            return view;
        }
    }
}
