/*
 * Stores humanoid foot-lock flags and IK target positions for the left foot, right foot and hip as
 * animation targets, and draws them as gizmos. InitEntity seeds the three targets from the current
 * bone positions. The seeded positions are expressed relative to the hip's parent transform.
 * OnGizmoDraw converts them back through that same parent with TransformPoint, so both methods
 * depend on a HumanoidComponent being on the entity. All fields are marked IgnoreMember, so none
 * of this state is serialized with the component. The values reach it through exposure and
 * animation targeting instead.
 */
using System.Numerics;
using Entities.Persistence;
using Entities.Pipeline.Passes;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.Animation
{
    [MessagePackObject]
    public class HumanoidControlRigComponent : EntityComponent, IGizmoPassHandler
    {
        [IgnoreMember]
        public override string FriendlyName => "Control Rig";

        /// <summary>
        /// The animation target name matches the field name, so renaming either field breaks the
        /// binding to animation data.
        /// </summary>
        [IgnoreMember, ExposedProperty("isLeftFootLocked"), EntityTypes.Animation.Attributes.AnimationTarget("isLeftFootLocked")] 
        public bool isLeftFootLocked = false;
        [IgnoreMember, ExposedProperty("isRightFootLocked"), EntityTypes.Animation.Attributes.AnimationTarget("isRightFootLocked")]
        public bool isRightFootLocked = false;


        /// <summary>
        /// The three vector targets are split into X, Y and Z animation channels and hold positions
        /// in the hip parent's space, not world space.
        /// </summary>
        [IgnoreMember, ExposedProperty("leftFootIKTarget"), EntityTypes.Animation.Attributes.AnimationTarget("leftFootIKTarget", new [] { "X", "Y", "Z" })] 
        public Vector3 leftFootIKTarget = Vector3.Zero;
        [IgnoreMember, ExposedProperty("rightFootIKTarget"), EntityTypes.Animation.Attributes.AnimationTarget("rightFootIKTarget", new [] { "X", "Y", "Z" })] 
        public Vector3 rightFootIKTarget = Vector3.Zero;
        [IgnoreMember, ExposedProperty("hipIKTraget"), EntityTypes.Animation.Attributes.AnimationTarget("hipIKTraget", new [] { "X", "Y", "Z" })] 
        public Vector3 hipIKTraget = Vector3.Zero;

        
        // gizmo stuff
        [IgnoreMember, ExposedProperty("Is LeftFootIKTarget Gizmo active")] public bool isLeftFootIKTargetGizmoActive = false;
        [IgnoreMember, ExposedProperty("Is RightFootIKTarget Gizmo active")] public bool isRightFootIKTargetGizmoActive = false;
        [IgnoreMember, ExposedProperty("Is HipIKTarget Gizmo active")] public bool isHipIKTargetGizmoActive = false;
        [IgnoreMember, ExposedProperty("Is Short HipIKTarget Trajectory Gizmo active")] public bool isShortHipIKTargetTrajectoryGizmoActive = false;
        [IgnoreMember, ExposedProperty("Is HipIKTarget Trajectory Gizmo active")] public bool isHipIKTargetTrajectoryGizmoActive = false;

        [IgnoreMember, ExposedProperty("selectedHipTrajectoryKey")] public int selectedHipTrajectoryKey = -1;
        
        [IgnoreMember, ExposedProperty("noPrevKeys")] public int noPrevKeys = 0;
        [IgnoreMember, ExposedProperty("noNextKeys")] public int noNextKeys = 0;
        
        [IgnoreMember, ExposedProperty("noShortoPrevKeys")] public int noShortoPrevKeys = 0;
        [IgnoreMember, ExposedProperty("noShortoPrevGhostKeys")] public int noShortoPrevGhostKeys = 0;
        [IgnoreMember, ExposedProperty("noShortNextKeys")] public int noShortNextKeys = 0;
        [IgnoreMember, ExposedProperty("noShortNextGhostKeys")] public int noShortNextGhostKeys = 0;

        /// <summary>
        /// Seeds the IK targets so that they start at the rig's current pose instead of the origin.
        /// </summary>
        public override void InitEntity(Entity entity)
        {
            // The rest of the method reads this.entity rather than the parameter, so it relies on
            // the base call having run first.
            base.InitEntity(entity);

            var humanoid = this.entity.GetComponent<HumanoidComponent>();

            // Without a HumanoidComponent the targets keep their zero defaults.
            if (humanoid == null)
                return;
            
            // The hip's parent is the shared reference frame for all three targets, so the hip
            // target stays meaningful as the hip itself moves.
            var hipParent = humanoid.hip.entity.transform.parent;
            
            leftFootIKTarget = humanoid.leftfoot.entity.transform.GetModelPosition(hipParent);
            rightFootIKTarget = humanoid.rightfoot.entity.transform.GetModelPosition(hipParent);
            hipIKTraget = humanoid.hip.entity.transform.GetModelPosition(hipParent);
        }

        /// <summary>
        /// Runs on every gizmo draw whether or not the entity is selected, because the selected
        /// flag is not read.
        /// </summary>
        public void OnGizmoDraw(bool selected)
        {
            var humanoid = entity.GetComponent<HumanoidComponent>();

            if (humanoid == null)
                return;

            var hipParent = humanoid.hip.entity.transform.parent;

            // Draws a sphere of radius 0.05: red for the left foot, green for the right foot and
            // blue for the hip. The string ids keep each gizmo distinct between draws.
            EntitiesGizmo.DrawSphere("abc 1", hipParent.TransformPoint(leftFootIKTarget), 0.05f, new Vector4(1f, 0f, 0f, 1f));
            EntitiesGizmo.DrawSphere("abc 2", hipParent.TransformPoint(rightFootIKTarget), 0.05f, new Vector4(0f, 1f, 0f, 1f));
            EntitiesGizmo.DrawSphere("abc 3", hipParent.TransformPoint(hipIKTraget), 0.05f, new Vector4(0f, 0f, 1f, 1f));

            // A locked foot also gets a disc of radius 0.1 turned 90 degrees about X. It is placed
            // 0.05 below the target in world Y, which is the sphere's radius.
            if (isLeftFootLocked)
            {
                EntitiesGizmo.DrawDisc("left foot lock 1", 
                    hipParent.TransformPoint(leftFootIKTarget) - new Vector3(0, 0.05f, 0), 
                    0.1f, 
                    NumericsExtension.AngleAxis(90f, Vector3.UnitX),
                    new Vector4(1f, 0f, 0f, 1f));
            }
            if (isRightFootLocked)
            {
                EntitiesGizmo.DrawDisc("right foot lock 1", 
                    hipParent.TransformPoint(rightFootIKTarget) - new Vector3(0, 0.05f, 0), 
                    0.1f, 
                    NumericsExtension.AngleAxis(90f, Vector3.UnitX),
                    new Vector4(0f, 1f, 0f, 1f));
            }
        }
    }
}
