using EntityMathematics;
using System;
using System.ComponentModel;

using Entities.Extensions;
namespace Entities.Helper
{
    /// <summary>
    /// Contains helpers for retrieving values from an <see cref="IHaveActorDimensions"/> profile,
    /// in case dimensions are not directly set but instead are set to default or one of their default values are sought for
    /// </summary>
    public static class ActorProfileHelper
    {
        #region Default configured values
        /// <summary>
        /// Model height that the default values of other dimensions have been calibrated for
        /// </summary>
        internal const float NEWTON_MODEL_HEIGHT = 1.77f;
        /// <summary>
        /// Model arm span that the default values of other dimensions have been calibrated for.
        /// <para>This value represents the height of a T-pose</para>
        /// </summary>
        internal const float NEWTON_MODEL_ARMSPAN = 1.9f;
        /// <summary>
        /// Default total height of the actor (m)
        /// </summary>
        internal const float DEFAULT_TOTAL_HEIGHT = 1.77f;
        /// <summary>
        /// Default height of the actor's shoulders
        /// </summary>
        internal const float DEFAULT_SHOULDER_HEIGHT = 1.47f;
        /// <summary>
        /// Default height of the actor's hips
        /// </summary>
        internal const float DEFAULT_HIP_HEIGHT = 0.94f;
        /// <summary>
        /// Default distance between the actor's thigh pivots
        /// </summary>
        internal const float DEFAULT_HIP_WIDTH = 0.162f;
        /// <summary>
        /// Default width of the actor's shoulders
        /// </summary>
        internal const float DEFAULT_SHOULDER_WIDTH = 0.41f;
        /// <summary>
        /// Default arm span of the actor
        /// <para>This value represents the height of the actor when in a T-pose</para>
        /// </summary>
        internal const float DEFAULT_ARM_SPAN = 1.89f;
        /// <summary>
        /// Default height of the ankle
        /// </summary>
        internal const float DEFAULT_ANKLE_HEIGHT = 0.075f;
        /// <summary>
        /// Default distnace from the heel to the end of the toes
        /// </summary>
        internal const float DEFAULT_FOOT_LENGTH = 0.256f;
        /// <summary>
        /// <para>Default distance from the heel to the ground</para>
        /// </summary>
        internal const float DEFAULT_HEEL_OFFSET = 0.05f;
        /// <summary>
        /// Default length from the manus to the thumb
        /// </summary>
        internal const float DEFAULT_MANUS_LENGTH = 0.479f;
        /// <summary>
        /// Default height from the foot's manus pivot to the knees
        /// </summary>
        internal const float DEFAULT_KNEE_HEIGHT = 0.508f;
        /// <summary>
        /// Default width of the hips
        /// </summary>
        internal const float DEFAULT_HIP_WIDTH2 = 0.224f;
        /// <summary>
        /// Default height from the ground to the top of the pelvis
        /// </summary>
        internal const float DEFAULT_HIP_HEIGHT2 = 1.02f;

        /// <summary>
        /// Default length of the hand
        /// </summary>
        internal const float DEFAULT_HAND_LENGTH = 0.19f;

        /// <summary>
        /// Ratio of the hand length to the manus length
        /// </summary>
        internal const float HAND_OF_MANUS_RATIO = 0.4f;
        /// <summary>
        /// <para>General ratio of the hip height to the pelvis height</para>
        /// </summary>
        internal const float HIP_RATIO = 1.0473948f;
        /// <summary>
        /// General ratio of the chest height to spline height
        /// </summary>
        internal const float CHEST_OF_SPINE_RATIO = 0.68541f;
        /// <summary>
        /// General ratio of the head height to neck height
        /// </summary>
        internal const float HEAD_OF_NECK_RATIO = 0.39829114f;
        /// <summary>
        /// General ratio of the supersternal notch's  height to the sternum height
        /// </summary>
        internal const float SUPRESTERNAL_RATIO = 0.922156f;

        /// <summary>
        /// Finger and hand width lengths are expressed as fractions of the hand length.
        /// </summary>
        internal const float THUMB_ASPECT = 0.7293f;
        internal const float INDEX_ASPECT = 0.9665f;
        internal const float RINGF_ASPECT = 0.9434f;
        internal const float PINKY_ASPECT = 0.811f;
        internal const float HAND_WIDTH_ASPECT = 0.4449175f;

        /// <summary>
        /// <para>Expected height of the feet (ankle to manus) in meters</para>
        /// </summary>
        internal const float FOOT_HEIGHT = 0.075f;
        #endregion Default configured values

        #region Helper methods
        /// <summary>
        /// Evaluates whether the given dimension is set to be automatically oriented. This is done when its value is less than or equal to 0
        /// </summary>
        /// <param name="actorDimensions"></param>
        /// <param name="dimension"></param>
        /// <returns></returns>
        public static bool IsDimensionAutoset(this IHaveActorDimensions actorDimensions, Dimension dimension) => IsDimensionValueAutoset(actorDimensions.GetDimensionValue(dimension));
        /// <summary>
        /// Evaluates whether the given dimension value is set to be automatically oriented. This is done when the value is less than or equal to 0
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsDimensionValueAutoset(float value) => value <= 0;
        #endregion Helper methods

        #region Retrieving default orientation information
        /// <summary>
        /// <para>Returns the default value of this dimension</para>
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="asAutosetValue">If true, then the dimension will be returned as though it wanted to be automatically caluclated</param>
        /// <returns></returns>
        public static float GetDefaultValue(this Dimension dimension, bool asAutosetValue)
        {
            float value;
            switch (dimension)
            {
                // TotalHeight defaults to the calibration height, which is the same 1.77 m as
                // DEFAULT_TOTAL_HEIGHT. Every other default is scaled against this height.
                case Dimension.TotalHeight: value = NEWTON_MODEL_HEIGHT; break;
                case Dimension.ShoulderHeight: value = DEFAULT_SHOULDER_HEIGHT; break;
                case Dimension.HipHeight: value = DEFAULT_HIP_HEIGHT2; break;
                case Dimension.HipWidth: value = DEFAULT_HIP_WIDTH2; break;
                case Dimension.HipHeight_ThighPivot: value = DEFAULT_HIP_HEIGHT; break;
                case Dimension.HipWidth_ThighPivots: value = DEFAULT_HIP_WIDTH; break;
                case Dimension.ArmSpan: value = DEFAULT_ARM_SPAN; break;
                case Dimension.ShoulderWidth: value = DEFAULT_SHOULDER_WIDTH; break;
                case Dimension.FootLength: value = DEFAULT_FOOT_LENGTH; break;
                case Dimension.HeelOffset: value = DEFAULT_HEEL_OFFSET; break;
                case Dimension.KneeHeight: value = DEFAULT_KNEE_HEIGHT; break;
                case Dimension.ManusLength: value = DEFAULT_MANUS_LENGTH; break;
                case Dimension.HandLength: value = DEFAULT_HAND_LENGTH; break;
                // The hand width and finger defaults are fractions of the default hand length. For
                // example, hand width is 0.19 * 0.4449175 ≈ 0.0845 m.
                case Dimension.HandWidth: value = DEFAULT_HAND_LENGTH * HAND_WIDTH_ASPECT; break;
                case Dimension.IndexLength: value = DEFAULT_HAND_LENGTH * INDEX_ASPECT; break;
                case Dimension.RingLength: value = DEFAULT_HAND_LENGTH * RINGF_ASPECT; break;
                case Dimension.PinkyLength: value = DEFAULT_HAND_LENGTH * PINKY_ASPECT; break;
                case Dimension.ThumbLength: value = DEFAULT_HAND_LENGTH * THUMB_ASPECT; break;
                // This throws for any Dimension without a case, and ResetDimensionsToDefault walks
                // every enum value. A new Dimension member therefore needs a case here.
                default:
                    throw new NotImplementedException(dimension.ToString());
            }

            // A value of zero or below means "calculate automatically", and its magnitude is still
            // the length in meters. So the autoset form is just the negated default, for example
            // -0.41 for ShoulderWidth.
            return asAutosetValue ? -value : value;
        }
        /// <summary>
        /// <para>Resets all dimensions of the given <paramref name="dimensions"/> to the default value</para>
        /// </summary>
        /// <param name="dimensions"></param>
        public static void ResetDimensionsToDefault(this IHaveActorDimensions dimensions)
        {
            // This iterates all Dimension values, so every dimension ends up negative (autoset) at
            // its default magnitude.
            foreach (var dimension in (Dimension[])Enum.GetValues(typeof(Dimension)))
                dimensions.ResetDimensionToDefault(dimension);
        }
        /// <summary>
        /// Resets the dimension back to its default value, setting it to automatically calculated
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="dimension"></param>
        public static void ResetDimensionToDefault(this IHaveActorDimensions profile, Dimension dimension) => profile.SetDimension(dimension, GetDefaultValue(dimension, true));
        /// <summary>
        /// Scales DefaultValue by the ratio ActiveValue / RelatableValue, using absolute values.
        /// The result is therefore never negative, even when autoset (negative) values are passed
        /// in. Callers negate it to mark the result as autoset. Example: height 1.6 with a 1.77
        /// reference gives 1.6 / 1.77 * 1.47 ≈ 1.329 shoulder height.
        /// </summary>
        internal static float Relate(float ActiveValue, float RelatableValue, float DefaultValue) => Math.Abs(Math.Abs(ActiveValue) / Math.Abs(RelatableValue) * Math.Abs(DefaultValue));
        #endregion Retrieving default orientation information

        public enum BodyType {
            Neutral = 0,
            Female = 1,
            Male = 2
        }

        /// <summary>
        /// Allows massive optimizations during runtime to compute certain characteristics ahead of time contingent on human anatomy
        /// </summary>
        public enum Dimension
        {
            /// <summary>
            /// Total height to the top of the head
            /// </summary>
            [Description("Total height")]
            TotalHeight = 0,
            /// <summary>
            /// Height to the top of the shoulders
            /// </summary>
            [Description("Shoulder height")]
            ShoulderHeight = 1,
            /// <summary>
            /// Height from the ankles upwards to the top of the spine
            /// </summary>
            [Description("Hip height")]
            HipHeight = 2,
            /// <summary>
            /// Width of the hip, also the thickhess of the pelvis
            /// <para>Measured in meters</para>
            /// <para>Once set, HipWidth is automatically applied to the given <see cref="DimensionsDefinition"/></para>
            /// </summary>
            [Description("Hip width")]
            HipWidth = 3,
            /// <summary>
            /// Height of the skeleton from the ankle to the thigh pivot
            /// <para>Measured in meters</para>
            /// <para>Use this alternative to <see cref="HipHeight"/> when the height of the actor from the ankle to the thigh pivot is more important than the total height to the top of the pelvis</para>
            /// <para>Once set, HipHeight is automatically applied to the given <see cref="DimensionsDefinition"/></para>
            /// </summary>
            [Description("Hip height (thigh pivot)")]
            HipHeight_ThighPivot = 4,
            /// <summary>
            /// Distance between the right and left thigh pivots
            /// <para>Measured in meters</para>
            /// <para>Use this alternative to <see cref="HipWidth"/> when designing this actor to stretch from the outside-most boundaries of the leg-extremities instead of the outside-most bounds of the trochanter</para>
            /// <para>Once set, HipWidth is automatically applied to the given <see cref="DimensionsDefinition"/></para>
            /// </summary>
            [Description("Hip width (thigh pivot)")]
            HipWidth_ThighPivots = 5,
            /// <summary>
            /// Arm span or total length of the actor in a perfect T-pose
            /// <para>Projects the IME onto the forward-looking direction, therefore does not account for depth</para>
            /// </summary>
            [Description("Arm span")]
            ArmSpan = 6,
            /// <summary>
            /// The horizontal distance of the shoulders between both A-joints
            /// </summary>
            [Description("Shoulder width")]
            ShoulderWidth = 7,
            /// <summary>
            /// <para>Distance between ankles and the ends of the toes</para>
            /// <para>Note that while the ankle is not necessarily the central pivot of the feet, this is a less important distinction in real life as the ankle's pivot point on the foot is roughly aligned with the sternum.</para>
            /// </summary>
            [Description("Foot length")]
            FootLength = 8,
            /// <summary>
            /// Vertical height between the foot's pivot and the ground
            /// </summary>
            [Description("Heel offset")]
            HeelOffset = 9,
            /// <summary>
            /// Distance from the thigh pivot to the center of the knee, useful for emulating seated postures
            /// </summary>
            [Description("Knee height")]
            KneeHeight = 10,
            /// <summary>
            /// Distance from the shoulder pivot to the fingertips of the actor in a T-pose (where all fingers are the same length)
            /// </summary>
            [Description("Manus length")]
            ManusLength = 11,
            /// <summary>
            /// Distance between the knuckles of the hand and the fingertips of the hand on extended-fingers
            /// </summary>
            [Description("Hand length")]
            HandLength = 12,
            /// <summary>
            /// The Description text becomes the measurement's DisplayName through GetDescription.
            /// </summary>
            [Description("Hand width")]
            HandWidth = 13,
            [Description("Index finger length")]
            IndexLength = 14,
            [Description("Ring finger length")]
            RingLength = 15,
            [Description("Pinky finger length")]
            PinkyLength = 16,
            [Description("Thumb length")]
            ThumbLength = 17
        }

        /// <summary>
        /// <para>Attempts to configure segment lengths up to a reasonable extend.</para>
        /// <para>Note that even if some values are generated from this function, other values can and will not be generated in cases where that would be physically impossible</para>
        /// </summary>
        /// <param name="profile"></param>
        public static void AutoScaleDimensions(this IHaveActorDimensions profile)
        {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));

            float value;
            bool isAutosetValue;

            // A total height of zero or below, including an autoset negative one, discards every
            // stored dimension and restores the defaults. Nothing else is scaled in that case.
            float tallness = profile.GetDimensionValue(Dimension.TotalHeight, out isAutosetValue);
            if(tallness <= 0) {
                profile.ResetDimensionsToDefault();
                return;
            }

            // This is the reference height that the DEFAULT_* values were calibrated for, so
            // scaling by tallness / model_height keeps the default proportions.
            float model_height = Math.Abs(NEWTON_MODEL_HEIGHT);

            #region Chest height
            float chest_height = profile.GetDimensionValue(Dimension.ShoulderHeight, out isAutosetValue);
            // A stored shoulder height is kept only if it lies in (0.5, 0.95] of the total height.
            // A negative (autoset) value always fails the first test and is recomputed. Example:
            // height 1.6 gives -1.329.
            if (chest_height <= Math.Abs(tallness * 0.5f) || chest_height > Math.Abs(tallness * 0.95f))
            {
                chest_height = -Relate(tallness, model_height, DEFAULT_SHOULDER_HEIGHT);
                profile.SetDimension(Dimension.ShoulderHeight, chest_height);
            }
            #endregion Chest height
            #region Hip Height
            float hip_thigh_height = 0, hip_height = profile.GetDimensionValue(Dimension.HipHeight);
            // && binds tighter than ||. Because hip_thigh_height is still 0 here, this recomputes
            // both hip heights when HipHeight is autoset, or when it exceeds 90% of the shoulder
            // height. Example: shoulder 1.329 gives thigh pivot ≈ -0.850 and hip ≈ -0.922.
            if (hip_thigh_height <= 0 && hip_height <= 0 || Math.Abs(hip_height) > Math.Abs(chest_height * 0.9f))
            {
                hip_thigh_height = -Relate(chest_height, DEFAULT_SHOULDER_HEIGHT, DEFAULT_HIP_HEIGHT);
                hip_height = -Relate(chest_height, DEFAULT_SHOULDER_HEIGHT, DEFAULT_HIP_HEIGHT2);
                profile.SetDimension(Dimension.HipHeight, hip_height);
                profile.SetDimension(Dimension.HipHeight_ThighPivot, hip_thigh_height);
            }
            // A positive, user-given hip height drives the thigh-pivot height by the 0.94 / 1.02
            // default ratio. Example: 1.0 m gives ≈ -0.922.
            if(hip_height > 0)
            {
                hip_thigh_height = -Relate(hip_height, DEFAULT_HIP_HEIGHT2, DEFAULT_HIP_HEIGHT);
                profile.SetDimension(Dimension.HipHeight_ThighPivot, hip_thigh_height);
            }
            else if(hip_thigh_height > 0)
            {
                hip_height = -Relate(hip_thigh_height, DEFAULT_HIP_HEIGHT, DEFAULT_HIP_HEIGHT2);
                profile.SetDimension(Dimension.HipHeight, hip_height);
            }
            #endregion Hip Height
            #region Hip width
            {
                // Because the start value is 0, the thigh-pivot width is always rescaled from
                // total height. Example: 1.6 m gives 1.6 / 1.77 * 0.162 ≈ -0.146.
                float hip_widthPivot = 0;
                if (hip_widthPivot <= 0.01f)
                {
                    hip_widthPivot = -Relate(tallness, model_height, DEFAULT_HIP_WIDTH);
                    profile.SetDimension(Dimension.HipWidth_ThighPivots, hip_widthPivot);
                }
                float hip_width = profile.GetDimensionValue(Dimension.HipWidth);
                if (hip_width <= 0)
                {
                    // An autoset hip width follows the pivot width by the 0.224 / 0.162 default
                    // ratio.
                    hip_width = -Relate(hip_widthPivot, DEFAULT_HIP_WIDTH, DEFAULT_HIP_WIDTH2);
                    profile.SetDimension(Dimension.HipWidth, hip_width);
                }
                // A positive, user-given hip width overrides the pivot width derived above.
                if (hip_width > 0)
                {
                    hip_widthPivot = -Relate(hip_width, DEFAULT_HIP_WIDTH2, DEFAULT_HIP_WIDTH);
                    profile.SetDimension(Dimension.HipWidth_ThighPivots, hip_widthPivot);
                }
                else if(hip_widthPivot > 0)
                {
                    hip_width = -Relate(hip_widthPivot, DEFAULT_HIP_WIDTH, DEFAULT_HIP_WIDTH2);
                    profile.SetDimension(Dimension.HipWidth, hip_width);
                }
            }
            #endregion
            #region Arm span & Shoulder width
            float arm_width = profile.GetDimensionValue(Dimension.ArmSpan);
            float manus_length = profile.GetDimensionValue(Dimension.ManusLength);
            float shoulder_width = profile.GetDimensionValue(Dimension.ShoulderWidth);

            // When both arms plus the shoulders would reach or exceed the given arm span, the
            // manus and shoulder widths cannot fit. Both are then dropped to -1 so that they are
            // regenerated.
            if(arm_width > 0 && Math.Abs(manus_length * 2) + Math.Abs(shoulder_width) >= Math.Abs(arm_width)) {
                manus_length = -1;
                shoulder_width = -1;
            }

            if (arm_width <= 0)
            {
                arm_width = -Relate(tallness, model_height, DEFAULT_ARM_SPAN);
                profile.SetDimension(Dimension.ArmSpan, arm_width);
            }

            // A shoulder width under 38% of the torso (shoulder height minus hip height) is
            // rejected. With the defaults, the bound is (1.47 - 1.02) * 0.38 ≈ 0.171 m.
            if(shoulder_width > 0 && chest_height > 0 && hip_height > 0 && shoulder_width < (chest_height - hip_height) * 0.38f) {
                shoulder_width = -1;
            }

            if(shoulder_width <= 0)
            {
                shoulder_width = -Relate(arm_width, DEFAULT_ARM_SPAN, DEFAULT_SHOULDER_WIDTH);
                profile.SetDimension(Dimension.ShoulderWidth, shoulder_width);
            }
            // The two manus lengths must fit within the span left after the shoulders. Otherwise
            // the manus length is rederived below.
            if(Math.Abs(manus_length) * 2 > Math.Abs(arm_width) - Math.Abs(shoulder_width)) {
                manus_length = -1;
            }
            #endregion
            #region 
            // This is the span of both arms without the shoulders. With the defaults it is 1.89 -
            // 0.41 = 1.48 m.
            float shoulderToManus_length = Math.Abs(arm_width) - Math.Abs(shoulder_width);
            // This is an upper bound for a plausible hand length. At the defaults it is 0.19 /
            // 1.48 * 1.48 * 1.75 = 0.3325 m.
            float pseudoHand_length = Relate(DEFAULT_HAND_LENGTH, shoulderToManus_length, 1.48f) * 1.75f;
            float hand_length = profile.GetDimensionValue(Dimension.HandLength);
            if (Math.Abs(hand_length) > pseudoHand_length) {
                hand_length = -1;
            }

            if (manus_length <= 0 && hand_length <= 0) {
                const float div = 1.48f;
                // 1.48 is the default arm span minus the default shoulder width, so the default
                // span yields exactly the 0.479 m manus length.
                manus_length = -Relate(shoulderToManus_length, div, DEFAULT_MANUS_LENGTH);
                profile.SetDimension(Dimension.ManusLength, manus_length);
            } else if(manus_length <= 0) {
                // This path has a valid, positive hand length. The manus length is that hand plus
                // a share of the remaining half-span of one arm.
                float relatedArmSpan = (Math.Abs(arm_width) - Math.Abs(shoulder_width))/2 - hand_length;
                const float CONST_PSEUDOARM = 0.74f;
                // This evaluates to (0.74 - 0.479) / (0.74 - 0.19) ≈ 0.4745. Example: default span
                // and hand give (0.74 - 0.19) * 0.5255 + 0.19 ≈ 0.479, which reproduces the
                // default manus length.
                const float CONST_PSEUDOHAND_RATIO = (CONST_PSEUDOARM - DEFAULT_MANUS_LENGTH) / (CONST_PSEUDOARM - DEFAULT_HAND_LENGTH);
                manus_length = -((relatedArmSpan * (1 - CONST_PSEUDOHAND_RATIO)) + hand_length);
                profile.SetDimension(Dimension.ManusLength, manus_length);
            }


            // The hand is kept only if it is positive and no more than 80% of the manus length.
            // Otherwise it becomes 40% of the manus, for example 0.479 * 0.4 ≈ 0.192.
            if (hand_length <= 0 || Math.Abs(hand_length) > Math.Abs(manus_length * 0.8f))
            {
                hand_length = -Math.Abs(manus_length * HAND_OF_MANUS_RATIO);
                profile.SetDimension(Dimension.HandLength, hand_length);
            }
            #endregion
            #region Foot
            value = profile.GetDimensionValue(Dimension.FootLength);
            if (value <= 0)
            {
                value = -Relate(tallness, model_height, DEFAULT_FOOT_LENGTH);
                profile.SetDimension(Dimension.FootLength, value);
            }
            #endregion
            #region Knee
            value = profile.GetDimensionValue(Dimension.KneeHeight);
            // The knee height must stay at or under 90% of the thigh-pivot height. Otherwise it is
            // rescaled from the thigh pivot by the 0.508 / 0.94 default ratio.
            if (value <= 0 || Math.Abs(value) > Math.Abs(hip_thigh_height * 0.9f))
            {
                value = -Relate(hip_thigh_height, DEFAULT_HIP_HEIGHT, DEFAULT_KNEE_HEIGHT);
                profile.SetDimension(Dimension.KneeHeight, value);
            }
            #endregion
            #region Finger
            value = profile.GetDimensionValue(Dimension.IndexLength);
            // A finger longer than the hand is treated as invalid and replaced by the autoset
            // aspect value.
            if (value <= 0 || value > Math.Abs(hand_length))
            {
                value = -Math.Abs(hand_length * INDEX_ASPECT);
                profile.SetDimension(Dimension.IndexLength, value);
            }


            float rng_val = profile.GetDimensionValue(Dimension.RingLength);
            float pnk_val = profile.GetDimensionValue(Dimension.PinkyLength);


            if (rng_val <= 0 || rng_val > Math.Abs(hand_length))
            {
                if (pnk_val > 0)
                {
                    // A user-given pinky anchors the ring finger. The ring finger sits where the
                    // ring aspect lies between the pinky aspect and 1, interpolated from the pinky
                    // length toward the hand length.
                    float index = Mathf.InverseLerp(PINKY_ASPECT, 1.00f, RINGF_ASPECT);
                    rng_val = -Math.Abs(Mathf.Lerp(Math.Abs(pnk_val), Math.Abs(hand_length),index));
                }
                else
                {
                    rng_val = -Math.Abs(hand_length * RINGF_ASPECT);
                }

                profile.SetDimension(Dimension.RingLength, rng_val);
            }

            value = profile.GetDimensionValue(Dimension.ThumbLength);
            if (value <= 0 || value > Math.Abs(hand_length))
            {
                value = -Math.Abs(hand_length * THUMB_ASPECT);
                profile.SetDimension(Dimension.ThumbLength, value);
            }
            
            // pnk_val was read before the ring finger was written, so this tests the stored pinky.
            // rng_val may already be the new autoset value, and then the hand-length ratio is
            // used.
            if (pnk_val <= 0 || pnk_val > Math.Abs(hand_length))
            {
                if(rng_val > 0)
                {
                    // The factor equals PINKY_ASPECT / RINGF_ASPECT (0.811 / 0.9434 ≈ 0.85966). A
                    // pinky derived from a given ring finger therefore keeps the default finger
                    // proportions.
                    pnk_val = -Math.Abs(rng_val * 0.8596566f);
                }
                else
                {
                    pnk_val = -Math.Abs(hand_length * PINKY_ASPECT);
                }

                profile.SetDimension(Dimension.PinkyLength, pnk_val);
            }

            value = profile.GetDimensionValue(Dimension.HandWidth);
            if (value <= 0 || value > Math.Abs(hand_length))
            {
                value = -Math.Abs(hand_length * HAND_WIDTH_ASPECT);
                profile.SetDimension(Dimension.HandWidth, value);
            }
            #endregion
        }

        /// <summary>
        /// Retrieves a minimum and maximum value for this dimension
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="dimension"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public static void GetDimensionsMinimumMaximum(this IHaveActorDimensions profile, Dimension dimension, out float min, out float max) {
            // The bounds use absolute values, so autoset (negative) stored dimensions still give
            // positive ranges. Example: height 1.77 gives a shoulder height range of 1.3275 to
            // 1.5045 m.
            switch(dimension) {
                case Dimension.TotalHeight: 
                    min = 0.5f; 
                    max = 3; break;
                case Dimension.ArmSpan: {
                    float height = profile.GetDimensionValue(Dimension.TotalHeight);
                    min = Math.Abs(height) * 0.75f;
                    max = Math.Abs(height) * 1.25f;
                } break;
                case Dimension.FootLength: {
                    float fittedValue = Relate(profile.GetDimensionValue(Dimension.TotalHeight), NEWTON_MODEL_HEIGHT, DEFAULT_FOOT_LENGTH);
                    min = fittedValue * 0.666f;
                    max = fittedValue * 1.666f;
                } break;
                case Dimension.ShoulderWidth: {
                    float fittedValue = Relate(profile.GetDimensionValue(Dimension.ArmSpan), DEFAULT_ARM_SPAN, DEFAULT_SHOULDER_WIDTH);
                    min = fittedValue * 0.666f;
                    max = fittedValue * 1.333f;
                } break;
                case Dimension.ShoulderHeight: {
                    float fittedValue = profile.GetDimensionValue(Dimension.TotalHeight);
                    min = Math.Abs(fittedValue) * 0.75f;
                    max = Math.Abs(fittedValue) * 0.85f;
                } break;
                case Dimension.ManusLength: {
                    // This is half of the span left after the shoulders, which is the reach of one
                    // arm. At the defaults it is (1.89 - 0.41) / 2 = 0.74, giving a range of 0.37
                    // to 0.555 m.
                    float fittedValue = (Math.Abs(profile.GetDimensionValue(Dimension.ArmSpan)) - Math.Abs(profile.GetDimensionValue(Dimension.ShoulderWidth))) / 2;
                    min = fittedValue * 0.5f;
                    max = fittedValue * 0.75f;
                } break;
                case Dimension.HandLength: {
                    float fittedValue = profile.GetDimensionValue(Dimension.ManusLength);
                    min = Math.Abs(fittedValue) * 0.3f;
                    max = Math.Abs(fittedValue) * 0.5f;
                } break;
                case Dimension.HipWidth: {
                    float fittedValue = Relate(profile.GetDimensionValue(Dimension.TotalHeight), NEWTON_MODEL_HEIGHT, DEFAULT_HIP_WIDTH2);
                    min = fittedValue * 0.866f;
                    max = fittedValue * 1.333f;
                } break;
                case Dimension.HipHeight: {
                    float fittedValue = Relate(profile.GetDimensionValue(Dimension.TotalHeight), NEWTON_MODEL_HEIGHT, DEFAULT_HIP_HEIGHT2);
                    min = fittedValue * 0.66f;
                    max = fittedValue * 1.05f;
                } break;
                case Dimension.KneeHeight: {
                    float fittedValue = Relate(profile.GetDimensionValue(Dimension.HipHeight), DEFAULT_HIP_HEIGHT2, DEFAULT_KNEE_HEIGHT);
                    min = fittedValue * 0.85f;
                    max = fittedValue * 1.25f;
                } break;
                default:
                    // Dimensions without their own rule accept anything from 0 to 3 m.
                    min = 0; max = 3; break;
            }
        }


        /// <summary>
        /// <para>List of dimensions that are user editable inside of an <see cref="IHaveActorDimensions"/>.</para>
        /// </summary>
        /// <remarks>
        /// <para>Keep in sync with:</para>
        /// <para><see cref="ActorProfileHelper"/></para>
        /// </remarks>
        public static readonly ActorProfileMeasurement[] 
            s_UserConfigurableProfileDimensions = new ActorProfileMeasurement[11] {
                new ActorProfileMeasurement(Dimension.TotalHeight, isRequired: true    ),
                new ActorProfileMeasurement(Dimension.ArmSpan),
                new ActorProfileMeasurement(Dimension.ShoulderWidth),
                new ActorProfileMeasurement(Dimension.ShoulderHeight),
                new ActorProfileMeasurement(Dimension.HipWidth),
                new ActorProfileMeasurement(Dimension.HipHeight),
                new ActorProfileMeasurement(Dimension.KneeHeight),
                new ActorProfileMeasurement(Dimension.ManusLength),
                new ActorProfileMeasurement(Dimension.HandLength),
                new ActorProfileMeasurement(Dimension.HandWidth),
                new ActorProfileMeasurement(Dimension.FootLength),
        };
    }

    /// <summary>
    /// Display name for a given dimension
    /// </summary>
    [Serializable]
    public class ActorProfileMeasurement {

        public ActorProfileHelper.Dimension Dimension { get; }
        public string DisplayName { get; }
        public bool IsRequired { get; }

        public ActorProfileMeasurement(ActorProfileHelper.Dimension dimension, bool isRequired = false) {
            this.Dimension = dimension;
            // The display name comes from the Dimension's Description attribute at construction.
            this.DisplayName = dimension.GetDescription();
            this.IsRequired = isRequired;
        }
    }

}
