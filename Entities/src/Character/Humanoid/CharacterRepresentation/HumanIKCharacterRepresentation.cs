/*
 * Matches entities in a skeleton hierarchy to HumanIKBone names and copies the matches onto a
 * HumanoidComponent's body-bone slots. GetNewView asks
 * BaseDirectCharacterRepresentation.LookForPelvisAndNamespace for the pelvis root and a separator.
 * It then walks the entities from that root, compares each non-mesh entity's name with every enum
 * member name (with the separator in front) and fills the view's map. A missing root, or a bone
 * name found twice, marks the view invalid. ApplyRepresentation writes the one-to-one bones in a
 * switch, then works out Spine, Chest, UpperChest, LowerChest and Neck from whichever numbered
 * spine and neck bones were found.
 */
using System;
using System.Collections.Generic;
using Entities.Components;
using Entities.Enumerators;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
	/// <summary>
	/// Holds no per-call state beyond the shared static value array, so one instance can produce
	/// any number of independent views; each GetNewView call builds a fresh map.
	/// </summary>
	public class HumanIKCharacterRepresentation : ICharacterRepresentation
	{
		/// <summary>
		/// Forwards to the public overload, so callers holding the concrete type get the concrete
		/// view type back without a cast.
		/// </summary>
		ICharacterView ICharacterRepresentation.GetNewView(Entity hierarchy) => GetNewView(hierarchy);

		/// <summary>
		/// A view is returned even when matching fails, and failure shows only through IsValid: an
		/// invalid view may hold an empty map (no pelvis) or a partial one (a duplicate was hit
		/// mid-walk).
		/// </summary>
		public HumanIKCharacterRepresentationView GetNewView(Entity hierarchy)
		{
			if (hierarchy is null)
			{
				throw new ArgumentNullException(nameof(hierarchy));
			}

			// The pelvis is searched under the member name "Hips"; the separator returned with it
			// is prepended to every other bone name compared below.
			string pelvis = Enum.GetName(typeof(HumanIKBone), HumanIKBone.Hips);
			(Entity root, string separator) = BaseDirectCharacterRepresentation.LookForPelvisAndNamespace(hierarchy, pelvis);

			HumanIKCharacterRepresentationView view = new(hierarchy);

			// Without a pelvis there is no root to walk, so the view goes back with an empty map
			// and marked invalid.
			if (root is null)
			{
				view.SetIsNotValid();
				return view;
			}

			// Enum.GetNames and Enum.GetValues both sort by unsigned value, so None (-1) sorts
			// last. Index i here therefore names the same member as _enumAsArray[i], and for every
			// other member the index equals its numeric value, which the Reference lookup relies
			// on.
			string[] enumAsArray = Enum.GetNames(typeof(HumanIKBone));

			// Reference is looked for only as the pelvis's direct parent, since the walk below
			// starts from the root and does not climb above it.
			if (root.parent is not null)
			{
				const int REFERENCE_INDEX = (int)HumanIKBone.Reference;
				string parentName = root.parent.name;
				// Example: with separator "rig:" the parent must be named "rig:Reference"; a null
				// or empty separator means the bare member name.
				string referenceName = string.IsNullOrEmpty(separator) ? enumAsArray[REFERENCE_INDEX] : separator + enumAsArray[REFERENCE_INDEX];

				if (parentName.CompareTo(referenceName) == 0)
				{
					view.map.Add(HumanIKBone.Reference, root.parent);
				}
			}

			foreach (Entity currentEntity in new AllEntitiesInHierarchyEnumerable(root))
			{
				// Entities that carry a mesh are never mapped, even when their name matches a
				// bone.
				if (currentEntity.GetComponent<MeshComponent>() is not null)
				{
					continue;
				}

				// Every member is tried for each entity; the first name match wins and the break
				// ends the scan, so one entity maps to at most one bone.
				for (int i = 0; i < _enumAsArray.Length; i++)
				{
					HumanIKBone bone = _enumAsArray[i];
					// None is a sentinel, never a bone to match.
					if (bone is HumanIKBone.None)
					{
						continue;
					}

					string currentEntityBoneName = currentEntity.name;
					// Example: with separator "rig:", an entity named "rig:LeftForeArm" matches at
					// the index of LeftForeArm and is mapped to that member.
					string boneName = string.IsNullOrEmpty(separator) ? enumAsArray[i] : separator + enumAsArray[i];
					if (currentEntityBoneName.CompareTo(boneName) == 0)
					{
						// A second entity with the same bone name makes the match ambiguous. This
						// includes an inner "Reference" after the parent was mapped. The walk
						// stops at once, and the map keeps only what was added so far.
						if (view.map.ContainsKey(bone))
						{
							view.SetIsNotValid();
							return view;
						}

						view.map.Add(bone, currentEntity);
						break;
					}
				}
			}

			return view;
		}

		/// <summary>
		/// Holds one mapping attempt: the bone-to-entity map, the hierarchy it was built from, and
		/// a validity flag that starts true and can only be cleared.
		/// </summary>
		public class HumanIKCharacterRepresentationView : ICharacterView
		{
			/// <summary>
			/// Filled by GetNewView and read by ApplyRepresentation; being a dictionary, it holds
			/// each bone at most once.
			/// </summary>
			internal readonly Dictionary<HumanIKBone, Entity> map = new();

			private readonly Entity _hierarchy;
			private bool _isValid = true;

			public HumanIKCharacterRepresentationView(Entity hierarchy) => _hierarchy = hierarchy;

			public Entity GetHierarchy() => _hierarchy;

			public int GetNumberOfBonesMapped() => map.Count;

			internal bool IsBoneMapped(HumanIKBone bone) => map.ContainsKey(bone);

			/// <summary>
			/// Checks from Spine9 down to Spine1 and returns the highest one mapped. Plain Spine is
			/// not considered, so a map holding only Spine returns false with bone left as None.
			/// Example: with Spine, Spine1 and Spine3 mapped, the result is Spine3.
			/// </summary>
			internal bool TryGetEndOfSpine(out HumanIKBone bone)
			{
				bone = HumanIKBone.None;

				if (map.ContainsKey(HumanIKBone.Spine9))
					bone = HumanIKBone.Spine9;
				else if (map.ContainsKey(HumanIKBone.Spine8))
					bone = HumanIKBone.Spine8;
				else if (map.ContainsKey(HumanIKBone.Spine7))
					bone = HumanIKBone.Spine7;
				else if (map.ContainsKey(HumanIKBone.Spine6))
					bone = HumanIKBone.Spine6;
				else if (map.ContainsKey(HumanIKBone.Spine5))
					bone = HumanIKBone.Spine5;
				else if (map.ContainsKey(HumanIKBone.Spine4))
					bone = HumanIKBone.Spine4;
				else if (map.ContainsKey(HumanIKBone.Spine3))
					bone = HumanIKBone.Spine3;
				else if (map.ContainsKey(HumanIKBone.Spine2))
					bone = HumanIKBone.Spine2;
				else if (map.ContainsKey(HumanIKBone.Spine1))
					bone = HumanIKBone.Spine1;

				return bone != HumanIKBone.None;
			}

			/// <summary>
			/// Steps through the contiguous enum range Spine to Spine9 by value, so the list runs
			/// from the lowest to the highest mapped spine bone and skips gaps. The list is never
			/// null, even when it is empty and false is returned.
			/// </summary>
			internal bool TryGetMappedSpineBones(out List<HumanIKBone> bones)
			{
				bones = new List<HumanIKBone>();

				for (HumanIKBone bone = HumanIKBone.Spine; bone <= HumanIKBone.Spine9; bone++)
				{
					if (map.ContainsKey(bone))
						bones.Add(bone);
				}

				return bones.Count > 0;
			}

			/// <summary>
			/// Same scan over Neck to Neck9; the list is ascending and never null.
			/// </summary>
			internal bool TryGetMappedNeckBones(out List<HumanIKBone> bones)
			{
				bones = new List<HumanIKBone>();

				for (HumanIKBone bone = HumanIKBone.Neck; bone <= HumanIKBone.Neck9; bone++)
				{
					if (map.ContainsKey(bone))
						bones.Add(bone);
				}

				return bones.Count > 0;
			}

			/// <summary>
			/// The indexer throws KeyNotFoundException for an unmapped bone, so the bone must come
			/// from the map or pass IsBoneMapped first.
			/// </summary>
			internal Entity GetEntity(HumanIKBone bone) => map[bone];

			public bool IsValid() => _isValid;

			/// <summary>
			/// Nothing sets the flag back to true once it is cleared.
			/// </summary>
			public void SetIsNotValid() => _isValid = false;

			/// <summary>
			/// Validity is not checked here, so a view marked invalid still writes whatever its map
			/// holds. The HumanoidComponent is found through GetComponentInParent from the
			/// hierarchy entity; if none is found, nothing is written and the exception is thrown.
			/// </summary>
			public void ApplyRepresentation()
			{
				HumanoidComponent hConfig = _hierarchy.GetComponentInParent<HumanoidComponent>();
				if (hConfig is null)
					throw new HumanoidComponentNotFoundException();

				// Each case writes a different body bone, so the order in which the dictionary
				// yields its pairs does not change the result.
				foreach (KeyValuePair<HumanIKBone, Entity> assignment in map)
				{
					switch (assignment.Key)
					{
						case HumanIKBone.Hips:
							hConfig.SetBoneEntityReference(HumanBodyBone.Hips, assignment.Value);
							break;
						// The spine chain is skipped here and handled after the loop, because
						// which body bone each one fills depends on how many spine bones were
						// mapped.
						case HumanIKBone.Spine:
						case HumanIKBone.Spine1:
						case HumanIKBone.Spine2:
						case HumanIKBone.Spine3:
						case HumanIKBone.Spine4:
						case HumanIKBone.Spine5:
						case HumanIKBone.Spine6:
						case HumanIKBone.Spine7:
						case HumanIKBone.Spine8:
						case HumanIKBone.Spine9:
							break;
						// The neck chain also waits until after the loop, where only the lowest
						// mapped neck bone is used.
						case HumanIKBone.Neck:
						case HumanIKBone.Neck1:
						case HumanIKBone.Neck2:
						case HumanIKBone.Neck3:
						case HumanIKBone.Neck4:
						case HumanIKBone.Neck5:
						case HumanIKBone.Neck6:
						case HumanIKBone.Neck7:
						case HumanIKBone.Neck8:
						case HumanIKBone.Neck9:
							break;
						case HumanIKBone.Head:
							hConfig.SetBoneEntityReference(HumanBodyBone.Head, assignment.Value);
							break;
						case HumanIKBone.LeftShoulder:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftShoulder, assignment.Value);
							break;
						// Members whose case only breaks have no body-bone slot and are left
						// unapplied. Besides this one, these are the finger bases, the in-hand
						// thumbs, the fourth finger joints, Reference and HipsTranslation.
						case HumanIKBone.LeftShoulderExtra:
							break;
						case HumanIKBone.LeftArm:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftUpperArm, assignment.Value);
							break;
						case HumanIKBone.LeftForeArm:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftLowerArm, assignment.Value);
							break;
						case HumanIKBone.LeftHand:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftHand, assignment.Value);
							break;
						case HumanIKBone.LeftFingerBase:
							break;
						case HumanIKBone.RightShoulder:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightShoulder, assignment.Value);
							break;
						case HumanIKBone.RightShoulderExtra:
							break;
						case HumanIKBone.RightArm:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightUpperArm, assignment.Value);
							break;
						case HumanIKBone.RightForeArm:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightLowerArm, assignment.Value);
							break;
						case HumanIKBone.RightHand:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightHand, assignment.Value);
							break;
						case HumanIKBone.RightFingerBase:
							break;
						case HumanIKBone.LeftUpLeg:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftUpperLeg, assignment.Value);
							break;
						case HumanIKBone.LeftLeg:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftLowerLeg, assignment.Value);
							break;
						case HumanIKBone.LeftFoot:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftFoot, assignment.Value);
							break;
						case HumanIKBone.LeftToeBase:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftToes, assignment.Value);
							break;
						case HumanIKBone.RightUpLeg:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightUpperLeg, assignment.Value);
							break;
						case HumanIKBone.RightLeg:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightLowerLeg, assignment.Value);
							break;
						case HumanIKBone.RightFoot:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightFoot, assignment.Value);
							break;
						case HumanIKBone.RightToeBase:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightToes, assignment.Value);
							break;
						// The thumb mapping is shifted: the in-hand thumb is dropped, and Thumb1
						// to Thumb3 become proximal, intermediate and distal.
						case HumanIKBone.LeftInHandThumb:
							break;
						case HumanIKBone.LeftHandThumb1:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftThumbProximal, assignment.Value);
							break;
						case HumanIKBone.LeftHandThumb2:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftThumbIntermediate, assignment.Value);
							break;
						case HumanIKBone.LeftHandThumb3:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftThumbDistal, assignment.Value);
							break;
						case HumanIKBone.LeftHandThumb4:
							break;
						// The other fingers map from the in-hand joint: InHand to proximal, 1 to
						// intermediate, 2 to distal and 3 to tip, with 4 dropped.
						case HumanIKBone.LeftInHandIndex:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftIndexProximal, assignment.Value);
							break;
						case HumanIKBone.LeftHandIndex1:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftIndexIntermediate, assignment.Value);
							break;
						case HumanIKBone.LeftHandIndex2:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftIndexDistal, assignment.Value);
							break;
						case HumanIKBone.LeftHandIndex3:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftIndexTip, assignment.Value);
							break;
						case HumanIKBone.LeftHandIndex4:
							break;
						case HumanIKBone.LeftInHandMiddle:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftMiddleProximal, assignment.Value);
							break;
						case HumanIKBone.LeftHandMiddle1:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftMiddleIntermediate, assignment.Value);
							break;
						case HumanIKBone.LeftHandMiddle2:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftMiddleDistal, assignment.Value);
							break;
						case HumanIKBone.LeftHandMiddle3:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftMiddleTip, assignment.Value);
							break;
						case HumanIKBone.LeftHandMiddle4:
							break;
						case HumanIKBone.LeftInHandRing:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftRingProximal, assignment.Value);
							break;
						case HumanIKBone.LeftHandRing1:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftRingIntermediate, assignment.Value);
							break;
						case HumanIKBone.LeftHandRing2:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftRingDistal, assignment.Value);
							break;
						case HumanIKBone.LeftHandRing3:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftRingTip, assignment.Value);
							break;
						case HumanIKBone.LeftHandRing4:
							break;
						case HumanIKBone.LeftInHandPinky:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftLittleProximal, assignment.Value);
							break;
						case HumanIKBone.LeftHandPinky1:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftLittleIntermediate, assignment.Value);
							break;
						case HumanIKBone.LeftHandPinky2:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftLittleDistal, assignment.Value);
							break;
						case HumanIKBone.LeftHandPinky3:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftLittleTip, assignment.Value);
							break;
						case HumanIKBone.LeftHandPinky4:
							break;
						case HumanIKBone.RightInHandThumb:
							break;
						case HumanIKBone.RightHandThumb1:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightThumbProximal, assignment.Value);
							break;
						case HumanIKBone.RightHandThumb2:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightThumbIntermediate, assignment.Value);
							break;
						case HumanIKBone.RightHandThumb3:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightThumbDistal, assignment.Value);
							break;
						case HumanIKBone.RightHandThumb4:
							break;
						case HumanIKBone.RightInHandIndex:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightIndexProximal, assignment.Value);
							break;
						case HumanIKBone.RightHandIndex1:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightIndexIntermediate, assignment.Value);
							break;
						case HumanIKBone.RightHandIndex2:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightIndexDistal, assignment.Value);
							break;
						case HumanIKBone.RightHandIndex3:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightIndexTip, assignment.Value);
							break;
						case HumanIKBone.RightHandIndex4:
							break;
						case HumanIKBone.RightInHandMiddle:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightMiddleProximal, assignment.Value);
							break;
						case HumanIKBone.RightHandMiddle1:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightMiddleIntermediate, assignment.Value);
							break;
						case HumanIKBone.RightHandMiddle2:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightMiddleDistal, assignment.Value);
							break;
						case HumanIKBone.RightHandMiddle3:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightMiddleTip, assignment.Value);
							break;
						case HumanIKBone.RightHandMiddle4:
							break;
						case HumanIKBone.RightInHandRing:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightRingProximal, assignment.Value);
							break;
						case HumanIKBone.RightHandRing1:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightRingIntermediate, assignment.Value);
							break;
						case HumanIKBone.RightHandRing2:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightRingDistal, assignment.Value);
							break;
						case HumanIKBone.RightHandRing3:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightRingTip, assignment.Value);
							break;
						case HumanIKBone.RightHandRing4:
							break;
						case HumanIKBone.RightInHandPinky:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightLittleProximal, assignment.Value);
							break;
						case HumanIKBone.RightHandPinky1:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightLittleIntermediate, assignment.Value);
							break;
						case HumanIKBone.RightHandPinky2:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightLittleDistal, assignment.Value);
							break;
						case HumanIKBone.RightHandPinky3:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightLittleTip, assignment.Value);
							break;
						case HumanIKBone.RightHandPinky4:
							break;
						// Roll bones fill the twist slots; LeafLeftArmRoll1 and LeafRightArmRoll1
						// go to the shoulder-twist slots.
						case HumanIKBone.LeafLeftArmRoll1:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftShoulderTwist, assignment.Value);
							break;
						case HumanIKBone.LeafLeftForeArmRoll1:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftLowerArmTwist, assignment.Value);
							break;
						case HumanIKBone.LeafRightArmRoll1:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightShoulderTwist, assignment.Value);
							break;
						case HumanIKBone.LeafRightForeArmRoll1:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightLowerArmTwist, assignment.Value);
							break;
						case HumanIKBone.LeafLeftUpLegRoll1:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftUpperLegTwist, assignment.Value);
							break;
						case HumanIKBone.LeafLeftLegRoll1:
							hConfig.SetBoneEntityReference(HumanBodyBone.LeftLowerLegTwist, assignment.Value);
							break;
						case HumanIKBone.LeafRightUpLegRoll1:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightUpperLegTwist, assignment.Value);
							break;
						case HumanIKBone.LeafRightLegRoll1:
							hConfig.SetBoneEntityReference(HumanBodyBone.RightLowerLegTwist, assignment.Value);
							break;
						case HumanIKBone.Reference:
							break;
						case HumanIKBone.HipsTranslation:
							break;
					}
				}

				// Spine slots are taken from the ends of the ascending list. Example with Spine,
				// Spine1, Spine2 and Spine3: Spine is Spine, Chest is Spine3, UpperChest is Spine2
				// and LowerChest is Spine1. With three bones, LowerChest takes the middle one and
				// UpperChest is not set. With two, only Spine and Chest are set; with one, only
				// Chest. With five or more, the bones between the first and the last three are not
				// assigned.
				if (TryGetMappedSpineBones(out List<HumanIKBone> mappedSpineBones))
				{
					//Chest
					hConfig.SetBoneEntityReference(HumanBodyBone.Chest, GetEntity(mappedSpineBones[^1]));

					//Spine
					if (mappedSpineBones.Count > 1)
						hConfig.SetBoneEntityReference(HumanBodyBone.Spine, GetEntity(mappedSpineBones[0]));

					//UpperChest & LowerChest
					if (mappedSpineBones.Count > 3)
					{
						hConfig.SetBoneEntityReference(HumanBodyBone.UpperChest, GetEntity(mappedSpineBones[^2]));
						hConfig.SetBoneEntityReference(HumanBodyBone.LowerChest, GetEntity(mappedSpineBones[^3]));
					}
					else if (mappedSpineBones.Count > 2)
					{
						//Fill chest
						hConfig.SetBoneEntityReference(HumanBodyBone.LowerChest, GetEntity(mappedSpineBones[^2]));
					}
				}

				// Only the lowest mapped neck bone becomes Neck; higher neck bones are not
				// assigned.
				if (TryGetMappedNeckBones(out List<HumanIKBone> mappedNeckBones))
				{
					//Neck
					hConfig.SetBoneEntityReference(HumanBodyBone.Neck, GetEntity(mappedNeckBones[0]));
				}
			}
		}

		/// <summary>
		/// Built once and shared by all instances. GetNewView pairs it by index with the names from
		/// Enum.GetNames.
		/// </summary>
		private static HumanIKBone[] _enumAsArray = (HumanIKBone[])Enum.GetValues(typeof(HumanIKBone));

		/// <summary>
		/// None is -1 so that Hips is 0 and every other member's value matches its index in the
		/// sorted name array. Spine to Spine9 and Neck to Neck9 must stay contiguous and in order,
		/// because the view's range loops step through them by incrementing.
		/// </summary>
		public enum HumanIKBone { None = -1, Hips, Spine, Spine1, Spine2, Spine3, Spine4, Spine5, Spine6, Spine7, Spine8, Spine9, Neck, Neck1, Neck2, Neck3, Neck4, Neck5, Neck6, Neck7, Neck8, Neck9, Head, LeftShoulder, LeftShoulderExtra, LeftArm, LeftForeArm, LeftHand, LeftFingerBase, RightShoulder, RightShoulderExtra, RightArm, RightForeArm, RightHand, RightFingerBase, LeftUpLeg, LeftLeg, LeftFoot, LeftToeBase, RightUpLeg, RightLeg, RightFoot, RightToeBase, LeftInHandThumb, LeftHandThumb1, LeftHandThumb2, LeftHandThumb3, LeftHandThumb4, LeftInHandIndex, LeftHandIndex1, LeftHandIndex2, LeftHandIndex3, LeftHandIndex4, LeftInHandMiddle, LeftHandMiddle1, LeftHandMiddle2, LeftHandMiddle3, LeftHandMiddle4, LeftInHandRing, LeftHandRing1, LeftHandRing2, LeftHandRing3, LeftHandRing4, LeftInHandPinky, LeftHandPinky1, LeftHandPinky2, LeftHandPinky3, LeftHandPinky4, RightInHandThumb, RightHandThumb1, RightHandThumb2, RightHandThumb3, RightHandThumb4, RightInHandIndex, RightHandIndex1, RightHandIndex2, RightHandIndex3, RightHandIndex4, RightInHandMiddle, RightHandMiddle1, RightHandMiddle2, RightHandMiddle3, RightHandMiddle4, RightInHandRing, RightHandRing1, RightHandRing2, RightHandRing3, RightHandRing4, RightInHandPinky, RightHandPinky1, RightHandPinky2, RightHandPinky3, RightHandPinky4, LeafLeftArmRoll1, LeafLeftForeArmRoll1, LeafRightArmRoll1, LeafRightForeArmRoll1, LeafLeftUpLegRoll1, LeafLeftLegRoll1, LeafRightUpLegRoll1, LeafRightLegRoll1, Reference, HipsTranslation }
	}
}
