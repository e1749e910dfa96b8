/*
 * Turns skeletal input frames into an animatable entity hierarchy. SonyGolemFrameBuffer is the 50
 * Hz frame buffer: it creates the root entity from the latest frame and hands each frame, with its
 * definition frame, to a SonyGolemFrameToWorldUpdate. The updater cannot start without a
 * definition frame. From that frame it attaches a SkeletalLiveInputComponent with two child
 * entities for definition and dynamic joint data, builds one transform entity per named bone,
 * parents them and binds them to a HumanoidComponent. Later data frames overwrite the dynamic
 * joint data and, when enabled, drive foot-lock detection. A changed definition, detected by a
 * hash, tears down and rebuilds the bone hierarchy.
 */
using Entities.JalvorixCaptureTools;
using EntityTypes.LiveInputFrames;
using System.Linq;
using Entities;
using Entities.Character;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using EntityTypes;
using EntityTypes.Animation;
using Entities.Pipeline;
using System.Collections.Generic;
using Entities.Helper;
using EntityMathematics;
using System.Runtime.CompilerServices;
using System.Numerics;

namespace InputDeviceSonyGolem.CaptureTools
{
    /// <summary>
    /// Each buffer owns its own updater instance, but the bone map that updater uses is static and
    /// shared by all of them.
    /// </summary>
    public class SonyGolemFrameBuffer : Entities.JalvorixCaptureTools.InputFrameBuffers.TypedLiveInputFrameBuffer<SkeletalInputFrame>
    {
        /// <summary>
        /// DEFAULT_FRAMETIME is 1 / 50 = 0.02 s, and defaultProductFrameTime reports it to the base
        /// buffer.
        /// </summary>
        public static readonly double FRAMERATE = 50d;//50Hz
        public static readonly TimeLong DEFAULT_FRAMETIME = new TimeLong(1d / FRAMERATE);

        protected override TimeLong defaultProductFrameTime => DEFAULT_FRAMETIME;

        SonyGolemFrameToWorldUpdate sonyGolemFrameToWorldUpdate = new SonyGolemFrameToWorldUpdate();

        public SonyGolemFrameBuffer(int pluginID, string deviceID, bool ensureTimestampContinuity = true)
            : base(pluginID, deviceID, ensureTimestampContinuity)
        {
        }

        /// <summary>
        /// Uses the same fixed plugin ID that UpdateFrameToWorld gives the
        /// SkeletalLiveInputComponent, with no device ID and timestamp continuity on.
        /// </summary>
        public SonyGolemFrameBuffer() : this(-789080668, null, true)
        { }

        public override Entity CreateLiveInputRoot()
        {
            // The root is named from the most recent frame's UserProductID.
            return sonyGolemFrameToWorldUpdate.CreateLiveInputRoot(GetLatestLiveFrameTyped());
        }

        protected override bool OnUpdateLiveInputComponentAndFrame(Entity rootEntity, BaseLiveInputFrame baseFrame)
        {
            // A frame of another type becomes null here, and UpdateFrameToWorld returns null for
            // it, so the method reports false. False also comes back while no definition frame
            // exists yet, because no component can be built without one.
            var inputFrame = baseFrame as SkeletalInputFrame;
            return sonyGolemFrameToWorldUpdate.UpdateFrameToWorld(rootEntity, inputFrame, this.GetDefinitionFrame()) != null;
        }
    }

    /// <summary>
    /// The only field is the static bone map. All per-device state lives in the
    /// SkeletalLiveInputComponent on the root entity passed in.
    /// </summary>
    public class SonyGolemFrameToWorldUpdate : Entities.JalvorixCaptureTools.SensorHub.ILiveInputFrameToWorldUpdater<SkeletalLiveInputComponent, SkeletalInputFrame>
    {
        public const string ROOT_NAME = "Sony mocopi";

        /// <summary>
        /// Only 21 of the 27 bone IDs have a humanoid role. IDs 1, 2, 4, 6, 7 and 9 may still get
        /// bone entities in CreateLiveHierarchy, but they get no HumanoidComponent slot.
        /// </summary>
        public static readonly Dictionary<int, HumanBodyBone> GOLEM_BONE_ID_TO_HUMAN_BONE_NAME = new Dictionary<int, HumanBodyBone>()
        {
            {0,  HumanBodyBone.Hips},
            {3,  HumanBodyBone.Spine},
            {5,  HumanBodyBone.Chest},
            {8,  HumanBodyBone.Neck},
            {10, HumanBodyBone.Head},
            {11, HumanBodyBone.LeftShoulder},
            {12, HumanBodyBone.LeftUpperArm},
            {13, HumanBodyBone.LeftLowerArm},
            {14, HumanBodyBone.LeftHand},
            {15, HumanBodyBone.RightShoulder},
            {16, HumanBodyBone.RightUpperArm},
            {17, HumanBodyBone.RightLowerArm},
            {18, HumanBodyBone.RightHand},
            {19, HumanBodyBone.LeftUpperLeg},
            {20, HumanBodyBone.LeftLowerLeg},
            {21, HumanBodyBone.LeftFoot},
            {22, HumanBodyBone.LeftToes},
            {23, HumanBodyBone.RightUpperLeg},
            {24, HumanBodyBone.RightLowerLeg},
            {25, HumanBodyBone.RightFoot},
            {26, HumanBodyBone.RightToes},
        };

        /// <summary>
        /// Names for all 27 IDs, 0 to 26. Both tables are handed to SkeletalBoneMap, whose GetName
        /// and GetHumanBodyBone lookups drive CreateLiveHierarchy.
        /// </summary>
        public static readonly Dictionary<int, string> GOLEM_BONE_ID_TO_GOLEM_BONE_NAME = new Dictionary<int, string>()
        {
            {0,  "root"},
            {1,  "torso_1"},
            {2,  "torso_2"},
            {3,  "torso_3"},
            {4,  "torso_4"},
            {5,  "torso_5"},
            {6,  "torso_6"},
            {7,  "torso_7"},
            {8,  "neck_1"},
            {9,  "neck_2"},
            {10, "head"},
            {11, "l_shoulder"},
            {12, "l_up_arm"},
            {13, "l_low_arm"},
            {14, "l_hand"},
            {15, "r_shoulder"},
            {16, "r_up_arm"},
            {17, "r_low_arm"},
            {18, "r_hand"},
            {19, "l_up_leg"},
            {20, "l_low_leg"},
            {21, "l_foot"},
            {22, "l_toes"},
            {23, "r_up_leg"},
            {24, "r_low_leg"},
            {25, "r_foot"},
            {26, "r_toes"},
        };

        /// <summary>
        /// Built lazily on the first UpdateFrameToWorld call. Because it is static, every updater
        /// instance then shares it.
        /// </summary>
        static SkeletalBoneMap skeletalBoneMap = null;

        #region Create Root

        public Entity CreateLiveInputRoot(SkeletalInputFrame frame)
        {
            // The receiver sets UserProductID to its port as text, so a frame from port 12351
            // gives a root named ROOT_NAME followed by " 12351".
            var rootName = ConvertDeviceIDToRootName(frame.UserProductID);
            return EntityFactory.CreateAnimatableEntityWithTransform(rootName);
        }

        #endregion

        public SkeletalLiveInputComponent UpdateFrameToWorld(Entity rootEntity, SkeletalInputFrame frame, SkeletalInputFrame definitionFrame)
        {
            if (frame is null) return null;

            if(skeletalBoneMap == null)
            {
                skeletalBoneMap = new SkeletalBoneMap(GOLEM_BONE_ID_TO_HUMAN_BONE_NAME, GOLEM_BONE_ID_TO_GOLEM_BONE_NAME);
            }

            var key = frame.UserProductID;
            // An absent component means setup has not run yet for this root.
            var component = rootEntity.GetComponent<SkeletalLiveInputComponent>();
            if(component == null)
            {
                // Until a definition frame is available, each call returns null and changes
                // nothing.
                if (definitionFrame is null) return null;

                component = new SkeletalLiveInputComponent(-789080668, key);
                component.SetWorldScale(100f);
                component.SetBoneMap(skeletalBoneMap);
                // The sub-components must exist before Update runs. The definition branch writes
                // into component.definitionFrame.component and is skipped entirely while that is
                // null.
                CreateSubComponents(component, rootEntity);
                rootEntity.AddComponent(component);
                rootEntity.AddComponent<TrackerComponent>();
                // Builds the bone hierarchy and humanoid from the definition before the incoming
                // frame is applied below.
                Update(component, definitionFrame, rootEntity);
            }
            else if (definitionFrame != null)
            {
                // A definition that arrived since is applied too, so a different one rebuilds the
                // hierarchy.
                Update(component, definitionFrame, rootEntity);
            }

            if(frame!=null && component != null && rootEntity != null)
            {
                component.timeStamp = frame.TimeStamp;
                Update(component, frame, rootEntity);
            }

            return component;
        }

        /// <summary>
        /// Data frames refresh the dynamic joint data and, if enabled, the foot locks. Definition
        /// frames refresh the definition joint data and rebuild the hierarchy only when its hash
        /// differs.
        /// </summary>
        bool Update(SkeletalLiveInputComponent component, SkeletalInputFrame inputFrame, Entity rootEntity)
        {
            if(!inputFrame.isDefinition)
            {
                Update(component.dynamicFrame.component, inputFrame);
                if(component.doCalculateFootlocks) CalculateFootlocks(component);
            }
            else if(component.definitionFrame.component != null)
            {
                Update(component.definitionFrame.component, inputFrame);
                // The rebuild check runs when the definition frame number changes, and always for
                // frame 0, which every definition uses. The hash comparison then avoids tearing
                // down the hierarchy for an identical resend.
                if (component.latestDefinitionIndex != component.definitionFrame.component.frameNumber || component.definitionFrame.component.frameNumber == 0)
                {
                    component.latestDefinitionIndex = component.definitionFrame.component.frameNumber;
                    // Compares against the hash stored by the last CreateLiveHierarchy. On the
                    // first definition no hash exists, so this returns false and the hierarchy is
                    // built; RemoveLiveHierarchy then returns early because no humanoid is set.
                    if (!IsSameDefinitionFrame(component, component.definitionFrame.component))
                    {
                        RemoveLiveHierarchy(component, rootEntity);
                        CreateLiveHierarchy(component, component.definitionFrame.component, rootEntity);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Hip speed is the hip displacement since the previous call divided by 0.02, which equals
        /// 1 / FRAMERATE. A move of 0.01 between calls therefore gives 0.5 units per second. If the
        /// humanoid or its Hips bone is missing, nothing changes, including _prevHipsPos.
        /// </summary>
        internal void CalculateFootlocks(SkeletalLiveInputComponent component)
        {
            FootlocksGenerator leftFootGenerator;
            FootlocksGenerator rightFootGenerator;

            component.GetFootlocksGenerators(out leftFootGenerator, out rightFootGenerator);

            var hips = component.humanoid.component?.GetBoneEntity(HumanBodyBone.Hips)?.transform;

            if (hips != null)
            {
                var velocity = hips.position - component._prevHipsPos;
                var hipsVelocity = velocity.Length() / 0.02f;

                // Stored before the generators run, so the next call measures against this frame's
                // hip position.
                component._prevHipsPos = hips.position;

                leftFootGenerator.CalculateFootstep(component.humanoid.component, hipsVelocity, component.groundLevel);
                rightFootGenerator.CalculateFootstep(component.humanoid.component, hipsVelocity, component.groundLevel);

                component.left_foot_contact = leftFootGenerator.isFootLocked;
                component.right_foot_contact = rightFootGenerator.isFootLocked;
            }
        }

        /// <summary>
        /// Copies one input frame into a SkeletalFrameComponent. A repeat of the stored frame
        /// number is skipped, except frame 0, which is always reapplied.
        /// </summary>
        private void Update(SkeletalFrameComponent component, SkeletalInputFrame inputFrame)
        {
            if (inputFrame.frameNumber == component.frameNumber && component.frameNumber > 0) return;

            component.frameNumber = inputFrame.frameNumber;

            int jointCount = inputFrame.jointIds.Length;
            // Parent IDs are used only when there is one for every joint; otherwise each joint
            // gets parentId -1. ASCII data frames carry no parent IDs.
            bool hasParentJoints = inputFrame.parentJointIds != null && inputFrame.parentJointIds.Length == jointCount;

            //createing joints
            if (component.joints == null || !(component.joints.Length == jointCount))
            {
                // Runs on the first frame or after a change in joint count. A fresh array is
                // filled and the method returns, so the loop below runs only when the length
                // already matches.
                component.joints = new SkeletalFrameComponent.JointData[jointCount];

                for (int i = 0; i < jointCount; i++)
                {
                    var joint = new SkeletalFrameComponent.JointData()
                    {
                        id = inputFrame.jointIds[i],
                        parentId = hasParentJoints ? inputFrame.parentJointIds[i] : -1,
                        position = ConvertPluginDataToVector3(inputFrame.positionsX[i], inputFrame.positionsY[i], inputFrame.positionsZ[i]),
                        rotation = ConvertPluginDataToQuaternion(inputFrame.rotationsX[i], inputFrame.rotationsY[i], inputFrame.rotationsZ[i], inputFrame.rotationsW[i]),
                    };

                    component.joints[i] = joint;
                }

                return;
            }

            //update joints
            for (int i = 0; i < jointCount; i++)
            {
                // When the joint count is unchanged, the existing array is reused instead of
                // reallocated.
                var joint = component.joints[i];

                joint.id = inputFrame.jointIds[i];
                joint.parentId = hasParentJoints ? inputFrame.parentJointIds[i] : -1;
                joint.position = ConvertPluginDataToVector3(inputFrame.positionsX[i], inputFrame.positionsY[i], inputFrame.positionsZ[i]);
                joint.rotation = ConvertPluginDataToQuaternion(inputFrame.rotationsX[i], inputFrame.rotationsY[i], inputFrame.rotationsZ[i], inputFrame.rotationsW[i]);
            }
        }

        #region CreateLiveHierarchy

        /// <summary>
        /// Gives the live component two child entities, "definitionFrame" and "dynamicFrame", each
        /// with its own SkeletalFrameComponent. References to them are stored in
        /// component.definitionFrame and component.dynamicFrame.
        /// </summary>
        void CreateSubComponents(SkeletalLiveInputComponent component, Entity rootEntity)
        {
            //----------for Definition----------
            var entity = new Entity("definitionFrame");
            var join_def = new SkeletalFrameComponent();
            component.definitionFrame.component = join_def;

            entity.AddComponent(join_def);
            entity.AddComponent<TransformComponent>();
            rootEntity.AddChild(entity, false);

            //----------for dynamic----------
            entity = new Entity("dynamicFrame");
            var join_dyn = new SkeletalFrameComponent();
            component.dynamicFrame.component = join_dyn;

            entity.AddComponent(join_dyn);
            entity.AddComponent<TransformComponent>();
            rootEntity.AddChild(entity, false);
        }

        /// <summary>
        /// Works in two passes. First it makes one transform entity per joint the bone map can
        /// name, posed with that joint's local position and rotation. Then it parents the entities
        /// by parentId. Joints without a name are skipped, so a child whose parent was skipped ends
        /// up under the root.
        /// </summary>
        void CreateLiveHierarchy(SkeletalLiveInputComponent component, SkeletalFrameComponent frame, Entity rootEntity)
        {
            var bonesTmp = new List<SkeletalLiveBone>();

            for (int i = 0; i < frame.joints.Length; i++)
            {
                var frameData = frame.joints[i];

                if(!skeletalBoneMap.GetName(frameData.id, out var boneName))
                {
                    continue;
                }

                var entity = EntityFactory.CreateEntityWithTransform(boneName);

                entity.transform.SetLocalPosition(frameData.position);
                entity.transform.SetLocalRotation(frameData.rotation);

                //Сюда ставить референсы костей
                var bone = new SkeletalLiveBone()
                {
                    boneName = boneName,

                    id = frameData.id,
                    parentId = frameData.parentId,
                    transform = new ComponentReference<TransformComponent>(entity.transform),
                };

                bonesTmp.Add(bone);
            }

            //create Hierarchy
            foreach (var bone in bonesTmp)
            {
                // A linear search over the created bones, at most 27 × 27 comparisons for 27
                // joints. A bone whose parentId matches no created bone gets no parent here.
                var parent = bonesTmp.Find(a => a.id == bone.parentId);
                // The local pose is captured before reparenting and written back afterwards, so
                // the definition's values stay local to the new parent.
                var pos = bone.transform.component.localPosition;
                var rot = bone.transform.component.localRotation;

                if (parent != null)
                {
                    bone.transform.component.entity.SetParent(parent.transform.component.entity, false);
                }

                // A bone still without a parent after the lookup hangs directly under rootEntity.
                if (bone.transform.component.parent == null)
                {
                    //if can't to find parent for this bone...
                    bone.transform.component.entity.SetParent(rootEntity, false);
                }

                //localでset
                bone.transform.component.SetLocalPosition(pos);
                bone.transform.component.SetLocalRotation(rot);
            }

            // After a rebuild, the existing HumanoidComponent on the root is reused instead of a
            // second one being added.
            var humanoid = rootEntity.AddComponentIfNotExist<HumanoidComponent>();
            component.humanoid.component = humanoid;
            foreach (var bone in bonesTmp)
            {
                // Only IDs with a HumanBodyBone entry are bound. The other created bones stay in
                // the hierarchy without a humanoid role.
                if(!skeletalBoneMap.GetHumanBodyBone(bone.id, out var humanBodyBone))
                {
                    continue;
                }

                humanoid.SetBoneEntityReference(humanBodyBone, bone.transform.component.entity, false);
            }

            // These steps come after every bone is bound, so the reference pose and ground level
            // are taken from the complete humanoid. The stored hash and definition index are what
            // later definition frames are compared with.
            humanoid.SetAsReferencePose();
            component.groundLevel = FootlocksGenerator.GetGroundLevel(humanoid);
            component.definitionFrameHash = CalculateHierarchyHash(frame);
            component.latestDefinitionIndex = frame.frameNumber;
        }

        /// <summary>
        /// Clears the humanoid's bone references, then detaches every current child of rootEntity.
        /// Children are removed from the world when the root is in one, otherwise unparented.
        /// Returns early before the first build, when no humanoid is set.
        /// </summary>
        void RemoveLiveHierarchy(SkeletalLiveInputComponent component, Entity rootEntity)
        {
            if (component.humanoid.component == null) return;

            component.humanoid.component.ClearEntityReferences(false);

            // Copied to an array because removing or reparenting children changes
            // rootEntity.children while it is being iterated.
            var children = rootEntity.children.ToArray();

            if (rootEntity.world != null)
            {
                foreach (var child in children)
                {
                    rootEntity.world.Remove(child);
                }
            }
            else
            {
                foreach (var child in children)
                {
                    child.SetParent(null, false);
                }
            }
        }

        /// <summary>
        /// A definition counts as the same when the position and rotation sums each differ by at
        /// most 0.001 and every packed id and parent word is equal. For example, stored positionSum
        /// 12.3456 and new 12.3462 differ by 0.0006 and pass.
        /// </summary>
        bool IsSameDefinitionFrame(SkeletalLiveInputComponent component, SkeletalFrameComponent frame)
        {
            if (frame == null) return false;
            if (component.definitionFrameHash == null) return false;

            var checkerHash = CalculateHierarchyHash(frame);

            if (Mathf.Abs(component.definitionFrameHash.positionSum - checkerHash.positionSum) > 0.001f) return false;
            if (Mathf.Abs(component.definitionFrameHash.rotationSum - checkerHash.rotationSum) > 0.001f) return false;
            if (component.definitionFrameHash.joints.Length != checkerHash.joints.Length) return false;

            for (int i = 0, l = checkerHash.joints.Length; i < l; i++)
            {
                if (component.definitionFrameHash.joints[i] != checkerHash.joints[i])
                    return false;
            }

            return true;//same!
        }

        #endregion CreateLiveHierarchy

        #region ConvertPluginDataToVector3

        [MethodImpl (MethodImplOptions.AggressiveInlining)]
        System.Numerics.Vector3 ConvertPluginDataToVector3(float x, float y, float z)
        {
            // Negating X mirrors the position across the YZ plane, which switches the coordinate
            // handedness.
            return new System.Numerics.Vector3(-x, y, z);
        }

        #endregion

        #region ConvertPluginDataToQuaternion

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        System.Numerics.Quaternion ConvertPluginDataToQuaternion(float x, float y, float z, float w)
        {
            // (-x, y, z, -w) is the negation of (x, -y, -z, w), and both describe the same
            // rotation. That rotation is the original one mirrored to match the X flip applied to
            // positions.
            return new System.Numerics.Quaternion(-x, y, z, -w);
        }

        #endregion

        #region CalculateHash

        //Hash Calculation
        LiveHierarchyHash CalculateHierarchyHash(SkeletalFrameComponent component)
        {
            //joint position
            int jointCount = component.joints.Length;
            // Each uint holds two joints, because each joint's id and parentId take one byte lane
            // each, so an odd count needs one extra word. With 27 joints this gives 13 + 1 = 14
            // words: words 0 to 12 hold joint pairs, and word 13 holds joint 26 with two zero
            // lanes.
            int arrayCount = jointCount / 2 + jointCount % 2;//for 4 indices per number;

            var hash = new LiveHierarchyHash()
            {
                joints = new uint[arrayCount],
                positionSum = 0.0f,
                rotationSum = 0.0f,
            };

            //0~
            for (int i = 0, l = jointCount / 2; i < l; i++)
            {
                uint packed = Pack4Indices(
                    component.joints[i * 2 + 0].id, component.joints[i * 2 + 0].parentId,
                    component.joints[i * 2 + 1].id, component.joints[i * 2 + 1].parentId);

                hash.joints[i] = packed;
            }

            //remain
            if (jointCount % 2 > 0)
            {
                uint last = Pack4Indices(
                    component.joints[jointCount - 1].id, component.joints[jointCount - 1].parentId, 
                    0, 0);

                hash.joints[arrayCount - 1] = last;
            }

            for (int i = 0; i < jointCount; i++)
            {
                var j = component.joints[i];
                // The sums add every component of every joint, so they pick up pose changes that
                // leave the id and parent structure unchanged.
                hash.positionSum += j.position.X + j.position.Y + j.position.Z;
                hash.rotationSum += j.rotation.X + j.rotation.Y + j.rotation.Z + j.rotation.W;
            }

            return hash;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        uint Pack4Indices(int a, int b, int c, int d)
        {
            // a stays in the low bits, and b, c and d are shifted by 8, 16 and 24 bits and OR'd
            // in. For example, ids 3 (parent 0) and 5 (parent 3) give 3 | 0<<8 | 5<<16 | 3<<24 =
            // 0x03050003.
            return (uint)((d << 24) | (c << 16) | (b <<  8) | (int)((long)a & 0xFFFFFFFF));
        }

        #endregion

        static string ConvertDeviceIDToRootName(string deviceID)
        {
            return $"{ROOT_NAME} {deviceID}";
        }
    }
}
