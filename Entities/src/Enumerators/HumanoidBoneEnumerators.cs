/*
 * Supplies sets of HumanBodyBone values to iterate over. Some are integer ranges cast straight to
 * the enum, some are named chains drawn from shared static arrays, and others are the bones of the
 * default motion-library map, bones paired with a humanoid's bone entities, or two hand-written
 * lists. Every class yields lazily, so any lookup inside GetEnumerator runs only once enumeration
 * starts and runs again on each new enumeration.
 */
namespace Entities.Enumerators
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Entities.Character.Humanoid;
	using Entities.Components;
	using EntityTypes.Animation;

	/// <summary>
	/// Yields the integers 0 through 60 cast to HumanBodyBone, 61 values in ascending order. The
	/// cast does not check that each integer is a named enum member.
	/// </summary>
	public class HumanBodyBoneBaseEnumerator : IEnumerable<HumanBodyBone>
	{
		public IEnumerator<HumanBodyBone> GetEnumerator()
		{
			for (int i = 0; i < 61; i++)
			{
				yield return (HumanBodyBone) i;
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// Works like the base enumerator but over 0 through 68, which is 69 values. Its first 61
	/// values match HumanBodyBoneBaseEnumerator in the same order.
	/// </summary>
	public class HumanBodyBoneAllEnumerator : IEnumerable<HumanBodyBone>
	{
		public IEnumerator<HumanBodyBone> GetEnumerator()
		{
			int totalNumberOfSlots = 69;
			for (int i = 0; i < totalNumberOfSlots; i++)
			{
				yield return (HumanBodyBone) i;
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// Yields the bones of one named chain, chosen once in the constructor, in the order its static
	/// array lists them.
	/// </summary>
	public class HumanBodyChainEnumerator : IEnumerable<HumanBodyBone>
	{
		public enum Chain
		{
			SPINE,
			LEFT_ARM,
			RIGHT_ARM,
			LEFT_LEG,
			RIGHT_LEG,
			HEAD,
			LEFT_FINGERS,
			RIGHT_FINGERS
		}

		/// <summary>
		/// The chain arrays are shared by every instance and by ChainToArray. Array order is the
		/// enumeration order and is not sorted by enum value; for example, each arm yields its
		/// shoulder last.
		/// </summary>
		static readonly HumanBodyBone[] s_leftArm = {
			HumanBodyBone.LeftUpperArm, HumanBodyBone.LeftLowerArm, HumanBodyBone.LeftHand, HumanBodyBone.LeftShoulder
		};
		static readonly HumanBodyBone[] s_rightArm = {
			HumanBodyBone.RightUpperArm, HumanBodyBone.RightLowerArm, HumanBodyBone.RightHand, HumanBodyBone.RightShoulder
		};
		static readonly HumanBodyBone[] s_spine = {
			HumanBodyBone.Hips, HumanBodyBone.LowerBack, HumanBodyBone.UpperBack, HumanBodyBone.Neck, HumanBodyBone.Chest
		};
		static readonly HumanBodyBone[] s_head = {
			HumanBodyBone.Head, HumanBodyBone.Jaw
		};
		static readonly HumanBodyBone[] s_leftLeg = {
			HumanBodyBone.LeftUpperLeg, HumanBodyBone.LeftLowerLeg, HumanBodyBone.LeftFoot, HumanBodyBone.LeftToes
		};
		static readonly HumanBodyBone[] s_rightLeg = {
			HumanBodyBone.RightUpperLeg, HumanBodyBone.RightLowerLeg, HumanBodyBone.RightFoot, HumanBodyBone.RightToes
		};
		/// <summary>
		/// Each finger chain has 19 bones: proximal, intermediate and distal for thumb, index,
		/// middle, ring and pinky (15 in all), followed by four metacarpals with no thumb
		/// metacarpal.
		/// </summary>
		static readonly HumanBodyBone[] s_leftFingers = {
			HumanBodyBone.LeftThumbProximal, HumanBodyBone.LeftThumbIntermediate, HumanBodyBone.LeftThumbDistal,
			HumanBodyBone.LeftIndexProximal, HumanBodyBone.LeftIndexIntermediate, HumanBodyBone.LeftIndexDistal,
			HumanBodyBone.LeftMiddleProximal, HumanBodyBone.LeftMiddleIntermediate, HumanBodyBone.LeftMiddleDistal,
			HumanBodyBone.LeftRingProximal, HumanBodyBone.LeftRingIntermediate, HumanBodyBone.LeftRingDistal,
			HumanBodyBone.LeftPinkyProximal, HumanBodyBone.LeftPinkyIntermediate, HumanBodyBone.LeftPinkyDistal,
			HumanBodyBone.LeftIndexMetacarpal, HumanBodyBone.LeftMiddleMetacarpal, HumanBodyBone.LeftRingMetacarpal,
			HumanBodyBone.LeftPinkyMetacarpal,
		};

		static readonly HumanBodyBone[] s_rightFingers = {
			HumanBodyBone.RightThumbProximal, HumanBodyBone.RightThumbIntermediate, HumanBodyBone.RightThumbDistal,
			HumanBodyBone.RightIndexProximal, HumanBodyBone.RightIndexIntermediate, HumanBodyBone.RightIndexDistal,
			HumanBodyBone.RightMiddleProximal, HumanBodyBone.RightMiddleIntermediate, HumanBodyBone.RightMiddleDistal,
			HumanBodyBone.RightRingProximal, HumanBodyBone.RightRingIntermediate, HumanBodyBone.RightRingDistal,
			HumanBodyBone.RightPinkyProximal, HumanBodyBone.RightPinkyIntermediate, HumanBodyBone.RightPinkyDistal,
			HumanBodyBone.RightIndexMetacarpal, HumanBodyBone.RightMiddleMetacarpal, HumanBodyBone.RightRingMetacarpal,
			HumanBodyBone.RightPinkyMetacarpal,
		};

		/// <summary>
		/// Refers to one of the shared static arrays rather than a copy of it.
		/// </summary>
		readonly HumanBodyBone[] _selectedChain;

		public HumanBodyChainEnumerator(Chain chain)
		{
			// A Chain value outside the eight named members, such as (Chain)8, throws
			// NotImplementedException here, so a bad value fails when the object is built rather
			// than during enumeration.
			_selectedChain = chain switch
			{
				Chain.SPINE => s_spine,
				Chain.LEFT_ARM => s_leftArm,
				Chain.RIGHT_ARM => s_rightArm,
				Chain.LEFT_LEG => s_leftLeg,
				Chain.RIGHT_LEG => s_rightLeg,
				Chain.HEAD => s_head,
				Chain.LEFT_FINGERS => s_leftFingers,
				Chain.RIGHT_FINGERS => s_rightFingers,
				_ => throw new NotImplementedException()
			};
		}

		public IEnumerator<HumanBodyBone> GetEnumerator()
		{
			foreach (var bone in _selectedChain)
			{
				yield return bone;
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		/// <summary>
		/// Returns the shared static array itself, so writing into the result changes it for every
		/// later enumerator and call. An unnamed Chain value throws ArgumentException here, unlike
		/// the constructor's NotImplementedException.
		/// </summary>
		public static HumanBodyBone[] ChainToArray(Chain chain)
		{
			return chain switch
			{
				Chain.HEAD => s_head,
				Chain.LEFT_ARM => s_leftArm,
				Chain.RIGHT_ARM => s_rightArm,
				Chain.SPINE => s_spine,
				Chain.LEFT_LEG => s_leftLeg,
				Chain.RIGHT_LEG => s_rightLeg,
				Chain.LEFT_FINGERS => s_leftFingers,
				Chain.RIGHT_FINGERS => s_rightFingers,
				_ => throw new ArgumentException()
			};
		}
	}

	public class HumanDefaultsMotionLibraryBoneEnumerator : IEnumerable<HumanBodyBone>
	{
		public IEnumerator<HumanBodyBone> GetEnumerator()
		{
			// The default map is fetched when the first element is requested on each new
			// enumeration, so the bones reflect what GetMotionLibraryDefaultMap returns at that
			// moment.
			HumanoidCharacterBoneMap motionLibaryMap = DefaultHumanoidMaps.GetMotionLibraryDefaultMap();
			foreach (var bone in motionLibaryMap.Bones)
			{
				yield return bone;
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// Pairs each integer 0 through 68, cast to HumanBodyBone, with the entity the humanoid reports
	/// for it.
	/// </summary>
	public class HumanoidBoneEnumerator : IEnumerable<(HumanBodyBone, Entity)>
	{
		protected readonly HumanoidComponent humanoid;

		public HumanoidBoneEnumerator(HumanoidComponent humanoid)
		{
			this.humanoid = humanoid;
		}

		public IEnumerator<(HumanBodyBone, Entity)> GetEnumerator()
		{
			int totalCount = 69;
			for (int i = 0; i < totalCount; i++)
			{
				// GetBoneEntity is called one step at a time, so each pair reflects the humanoid's
				// state when that pair is reached, not when enumeration began.
				yield return ((HumanBodyBone) i, humanoid.GetBoneEntity((HumanBodyBone) i));
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class NewtonBodyBoneEnumerator: IEnumerable<HumanBodyBone>
	{
		public IEnumerator<HumanBodyBone> GetEnumerator()
		{
			// Yields 61 bones: the chain arrays joined in the order spine, head, left leg, right
			// leg, left arm, left fingers, right arm, right fingers, each in its array's own
			// order. This list is written out separately, so changing a chain array does not
			// update it.
			yield return HumanBodyBone.Hips;
			yield return HumanBodyBone.LowerBack;
			yield return HumanBodyBone.UpperBack;
			yield return HumanBodyBone.Neck;
			yield return HumanBodyBone.Chest;
			yield return HumanBodyBone.Head;
			yield return HumanBodyBone.Jaw;
			yield return HumanBodyBone.LeftUpperLeg;
			yield return HumanBodyBone.LeftLowerLeg;
			yield return HumanBodyBone.LeftFoot;
			yield return HumanBodyBone.LeftToes;
			yield return HumanBodyBone.RightUpperLeg;
			yield return HumanBodyBone.RightLowerLeg;
			yield return HumanBodyBone.RightFoot;
			yield return HumanBodyBone.RightToes;
			yield return HumanBodyBone.LeftUpperArm;
			yield return HumanBodyBone.LeftLowerArm;
			yield return HumanBodyBone.LeftHand;
			yield return HumanBodyBone.LeftShoulder;
			yield return HumanBodyBone.LeftThumbProximal;
			yield return HumanBodyBone.LeftThumbIntermediate;
			yield return HumanBodyBone.LeftThumbDistal;
			yield return HumanBodyBone.LeftIndexProximal;
			yield return HumanBodyBone.LeftIndexIntermediate;
			yield return HumanBodyBone.LeftIndexDistal;
			yield return HumanBodyBone.LeftMiddleProximal;
			yield return HumanBodyBone.LeftMiddleIntermediate;
			yield return HumanBodyBone.LeftMiddleDistal;
			yield return HumanBodyBone.LeftRingProximal;
			yield return HumanBodyBone.LeftRingIntermediate;
			yield return HumanBodyBone.LeftRingDistal;
			yield return HumanBodyBone.LeftPinkyProximal;
			yield return HumanBodyBone.LeftPinkyIntermediate;
			yield return HumanBodyBone.LeftPinkyDistal;
			yield return HumanBodyBone.LeftIndexMetacarpal;
			yield return HumanBodyBone.LeftMiddleMetacarpal;
			yield return HumanBodyBone.LeftRingMetacarpal;
			yield return HumanBodyBone.LeftPinkyMetacarpal;
			yield return HumanBodyBone.RightUpperArm;
			yield return HumanBodyBone.RightLowerArm;
			yield return HumanBodyBone.RightHand;
			yield return HumanBodyBone.RightShoulder;
			yield return HumanBodyBone.RightThumbProximal;
			yield return HumanBodyBone.RightThumbIntermediate;
			yield return HumanBodyBone.RightThumbDistal;
			yield return HumanBodyBone.RightIndexProximal;
			yield return HumanBodyBone.RightIndexIntermediate;
			yield return HumanBodyBone.RightIndexDistal;
			yield return HumanBodyBone.RightMiddleProximal;
			yield return HumanBodyBone.RightMiddleIntermediate;
			yield return HumanBodyBone.RightMiddleDistal;
			yield return HumanBodyBone.RightRingProximal;
			yield return HumanBodyBone.RightRingIntermediate;
			yield return HumanBodyBone.RightRingDistal;
			yield return HumanBodyBone.RightPinkyProximal;
			yield return HumanBodyBone.RightPinkyIntermediate;
			yield return HumanBodyBone.RightPinkyDistal;
			yield return HumanBodyBone.RightIndexMetacarpal;
			yield return HumanBodyBone.RightMiddleMetacarpal;
			yield return HumanBodyBone.RightRingMetacarpal;
			yield return HumanBodyBone.RightPinkyMetacarpal;
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class NewtonColliderBoneEnumerator : IEnumerable<HumanBodyBone>
	{
		public IEnumerator<HumanBodyBone> GetEnumerator()
		{
			// Gives the same sequence as NewtonBodyBoneEnumerator but without toes and finger
			// bones, leaving 21: spine 5, head 2, each leg 3, each arm 4.
			yield return HumanBodyBone.Hips;
			yield return HumanBodyBone.LowerBack;
			yield return HumanBodyBone.UpperBack;
			yield return HumanBodyBone.Neck;
			yield return HumanBodyBone.Chest;
			yield return HumanBodyBone.Head;
			yield return HumanBodyBone.Jaw;
			yield return HumanBodyBone.LeftUpperLeg;
			yield return HumanBodyBone.LeftLowerLeg;
			yield return HumanBodyBone.LeftFoot;
			yield return HumanBodyBone.RightUpperLeg;
			yield return HumanBodyBone.RightLowerLeg;
			yield return HumanBodyBone.RightFoot;
			yield return HumanBodyBone.LeftUpperArm;
			yield return HumanBodyBone.LeftLowerArm;
			yield return HumanBodyBone.LeftHand;
			yield return HumanBodyBone.LeftShoulder;
			yield return HumanBodyBone.RightUpperArm;
			yield return HumanBodyBone.RightLowerArm;
			yield return HumanBodyBone.RightHand;
			yield return HumanBodyBone.RightShoulder;
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
