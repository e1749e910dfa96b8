namespace Entities.Components
{
    /// <summary>
    /// The FBX skeleton kind of a bone. SKELETON_ROOT is another name for ROOT.
    /// </summary>
    public enum FBXSkeletonBoneType
    {
        None,
        ROOT,
        LIMB,
        LIMB_NODE,
        EFFECTOR,
        SKELETON_ROOT = ROOT
    }
}
