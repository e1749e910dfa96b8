using System.Numerics;

using EntityTypes.Animation;
using EntityMathematics.Extensions;
using Entities.Components;
using System;

namespace Entities.Helper
{
    /// <summary>
    /// Thresholds are in model-space height units, slide speed is distance per second, and angles
    /// are degrees; frame counts are in calls to CalculateFootstep.
    /// </summary>
    internal struct FootlocksGeneratorConfig
    {
        public float thresholdFootUp;
        public float thresholdFootDown;
        public float thresholdSlideSpeed;
        public float thresholdAngularSlide;
        public float customBoneOffset;
        public int liftToPlantFrames;
        public int plantToLiftFrames;
        public int plantedFramesBeforeSlide;
        public int triggerCooldown;
        public HumanBodyBone footBoneId;

        public static void ApplyDefault(ref FootlocksGeneratorConfig config, float customBoneOffset, bool isLeft)
        {
            config.thresholdFootUp = 0.05f;
            // Up threshold sits above down threshold, giving hysteresis: a foot between 0.03 and
            // 0.05 keeps its current state.
            config.thresholdFootDown = 0.03f;
            config.thresholdSlideSpeed = 3.4f;
            config.thresholdAngularSlide = 30f;
            config.customBoneOffset = customBoneOffset;
            config.liftToPlantFrames = 3;
            config.plantToLiftFrames = 2;
            config.plantedFramesBeforeSlide = 3;
            config.triggerCooldown = 2;
            config.footBoneId = isLeft ? HumanBodyBone.LeftToes : HumanBodyBone.RightToes;
        }
    }

    /// <summary>
    /// This class is used to run the algorithm for generating footlocks on a specific human animation frame.
    /// It detects when a foot is on the ground (lifting and planting) and when it is sliding.
    /// The <see cref="isFootLocked"/> attribute is true when the foot is planted but not sliding.
    /// </summary>
    public class FootlocksGenerator
    {
        /// <summary>
        /// Fixed frame time of 0.02 s (50 fps); speed assumes one call per frame at this rate, e.g.
        /// a 0.068 move gives 3.4, the slide threshold.
        /// </summary>
        private const float DT = 0.02f;

        public bool isFootLocked => isPlanted && !isSliding;

        private FootlocksGeneratorConfig config = new FootlocksGeneratorConfig();

        /// <summary>
        /// Cooldown between triggers
        /// </summary>
        private int cooldownTimer = 0;

        /// <summary>
        /// World space position during last frame.
        /// </summary>
        private Vector3 prevPos;

        /// <summary>
        /// World space rotation during last frame.
        /// </summary>
        private Quaternion prevRot;

        /// <summary>
        /// Planted is true when this foot is on the ground.
        /// </summary>
        private bool isPlanted = false;

        /// <summary>
        /// For how many frames the foot has been planted.
        /// </summary>
        private int plantedFor = 0;

        /// <summary>
        /// For how many frames the foot has been lifted.
        /// </summary>
        private int liftedFor = 0;

        /// <summary>
        /// True if foot sliding on the ground.
        /// </summary>
        private bool isSliding = false;

        /// <summary>
        /// True if foot is rotating on the ground.
        /// </summary>
        private bool isAngularSliding = false;

        public FootlocksGenerator()
        {
            // The parameterless constructor tracks the left toes with no offset.
            FootlocksGeneratorConfig.ApplyDefault(ref config, 0f, true);
        }

        public FootlocksGenerator(float customBoneOffset, bool isLeft)
        {
            FootlocksGeneratorConfig.ApplyDefault(ref config, customBoneOffset, isLeft);
        }

        /// <summary>
        /// Reset the foot detection for this sequence.
        /// </summary>
        public void Reset()
        {
            cooldownTimer = 0;
            isPlanted = false;
            plantedFor = 0;
            liftedFor = 0;
            isSliding = false;
            isAngularSliding = false;
            // prevPos at zero means the first contact frame after a reset can report a large
            // speed.
            prevPos = Vector3.Zero;
            prevRot = Quaternion.Identity;
        }

        // Logic for detecting footsteps. 

        private bool IsAboveListThreshold(HumanoidComponent humanoid, HumanBodyBone boneId)
        {
            var tc = humanoid.GetBoneEntity(boneId)?.transform;

            if (tc == null) return false;

            // The offset shifts the bone's model-space height before comparing, to account for
            // bones not sitting at the sole.
            var pos = tc.modelPosition.Y + config.customBoneOffset;

            if (pos < config.thresholdFootUp)
                return false;

            return true;
        }

        private bool IsBelowPlantThreshold(HumanoidComponent humanoid, HumanBodyBone boneId)
        {
            var tc = humanoid.GetBoneEntity(boneId)?.transform;

            if (tc == null) return false;

            var pos = tc.modelPosition.Y + config.customBoneOffset;

            if (pos <= config.thresholdFootDown)
                return true;

            return false;
        }

        internal static float GetGroundLevel(HumanoidComponent humanoid)
        {
            ReadOnlySpan<HumanBodyBone> feetBones = stackalloc HumanBodyBone[4]
            {
                HumanBodyBone.LeftToes,
                HumanBodyBone.LeftFootThumbProximal,
                HumanBodyBone.RightToes,
                HumanBodyBone.RightFootThumbProximal
            };

            // Starts from the first bone, or 0 if it is missing; when no foot bones exist the
            // ground level is 0.
            float smallestY = humanoid.GetBoneEntity(feetBones[0])?.transform.position.Y ?? 0;
            foreach (var boneId in feetBones)
            {
                var tc = humanoid.GetBoneEntity(boneId)?.transform;
                if (tc != null)
                {
                    if (tc.position.Y < smallestY)
                    {
                        smallestY = tc.position.Y;
                    }
                }
            }

            return smallestY;
        }

        /// <summary>
        /// Checks if any foot bone is within the threshold above the ground level.
        /// </summary>
        /// <param name="groundLevel">Calculated ground level.</param>
        /// <param name="thres">Threshold for determining if the foot touches the ground level.</param>
        /// <returns>Returns true if any foot touches the ground level, otherwise false.</returns>
        private bool HasGroundContact(HumanoidComponent humanoid, float groundLevel, float thres)
        {
            ReadOnlySpan<HumanBodyBone> feetBones = stackalloc HumanBodyBone[4]
            {
                HumanBodyBone.LeftToes,
                HumanBodyBone.LeftFootThumbProximal,
                HumanBodyBone.RightToes,
                HumanBodyBone.RightFootThumbProximal
            };

            foreach (var boneId in feetBones)
            {
                // Uses world positions, unlike the lift and plant checks, which use model
                // positions.
                var tc = humanoid.GetBoneEntity(boneId)?.transform;
                if (tc != null)
                {
                    //Y-position height of the given bone is less than the threshold above the ground level
                    if (tc.position.Y - groundLevel < thres)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Run the algorithm on the current frame.
        /// </summary>
        /// <param name="humanoid"></param>
        /// <param name="worldSpeed"></param>
        /// <param name="groundLevel"></param>
        public void CalculateFootstep(HumanoidComponent humanoid, float worldSpeed, float groundLevel)
        {
            var tc = humanoid.GetBoneEntity(config.footBoneId)?.transform;
            if (tc == null) return;

            // cooldownTimer is incremented on every frame that has the tracked bone, even without
            // ground contact.
            cooldownTimer++;

            // With neither foot within 0.001 of ground level, the character is airborne, so state
            // is cleared and prevPos is not updated.
            if (!HasGroundContact(humanoid, groundLevel, 0.001f))
            {
                //Reset these variables when no foot is on the ground (ensures correct updates of these variables after a jump)
                this.isPlanted = false;
                this.liftedFor++;
                this.isSliding = false;
                this.isAngularSliding = false;
                return;
            }

            // Calculate the distance between the bone's current and previous position.
            var worldMove = tc.position - prevPos;
            // Calculate the speed of the bone (distance traveled per unit time).
            var speed = (worldMove).Length() / DT;

            // Get the bone's current rotation.
            var rot = tc.rotation;

            // Calculate the angle between the bone's current and previous rotation.
            var angularDelta = rot.Angle(prevRot);

            // Save the bone's current position and rotation for the next update.
            prevPos = tc.position;
            prevRot = rot;

            if (this.isPlanted)
            {
                //Check if the foot has been planted for at least plantToLift frames 
                //Also check if the foot is above the lift threshold
                if (this.plantedFor >= config.plantToLiftFrames && IsAboveListThreshold(humanoid, config.footBoneId))
                {
                    this.isPlanted = false;
                    this.liftedFor = 0;
                    this.isSliding = false;
                }
                else
                {
                    // Check the horizontal speed of the bone to determine whether the bone is sliding against the ground.
                    if (!this.isSliding)
                    {
                        // A slide needs to beat both the fixed threshold and the character's own
                        // world speed, and only after plantedFramesBeforeSlide frames.
                        if (speed > config.thresholdSlideSpeed && speed > worldSpeed && this.plantedFor >= config.plantedFramesBeforeSlide)
                        {
                            this.isSliding = true;
                        }
                    }
                    else if (this.isSliding && speed < config.thresholdSlideSpeed)
                    {
                        this.isSliding = false;
                    }

                    // Check the angular speed of the bone to determine if the bone is sliding against the ground.
                    if (!this.isAngularSliding)
                    {
                        // Angular sliding is tracked here but does not feed isFootLocked.
                        if (angularDelta >= config.thresholdAngularSlide && this.plantedFor >= config.plantedFramesBeforeSlide)
                        {
                            this.isAngularSliding = true;
                        }
                    }
                    else if (isAngularSliding && angularDelta < config.thresholdAngularSlide)
                    {
                        this.isAngularSliding = false;
                    }

                    plantedFor++;
                }
            }
            else
            {
                //Determine if bone is below the plant threshold hence is considered to be on the ground.
                if (IsBelowPlantThreshold(humanoid, config.footBoneId))
                {
                    this.isPlanted = true;
                    this.plantedFor = 0;

                    // A foot landing after at least liftToPlantFrames lifted frames, at speed,
                    // starts out sliding.
                    if (this.liftedFor >= config.liftToPlantFrames)
                    {
                        bool b;
                        b = speed > config.thresholdSlideSpeed;
                        b = b && speed > worldSpeed;

                        if (b)
                        {
                            this.isSliding = true;
                        };
                    }
                }

                // liftedFor also counts up on the planting frame; the next lift resets it to zero.
                liftedFor++;
            }
        }
    }
}
