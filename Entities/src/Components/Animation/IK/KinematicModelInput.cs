namespace Entities.Components.Animation.IK
{
    /// <summary>
    /// Which input drives a kinematic model: the control rig (IK), the base skeleton (FK), or a
    /// blend from one to the other. KinematicModelComponent names the first four by this order;
    /// RIG_DETACHED leaves the rig unsolved.
    /// </summary>
    public enum KinematicModelInput
    {
        CONTROL_RIG,
        BASE_SKELETON,
        TRANSIT_RIG_TO_SKEL,
        TRANSIT_SKEL_TO_RIG,
        RIG_DETACHED
    }
}
