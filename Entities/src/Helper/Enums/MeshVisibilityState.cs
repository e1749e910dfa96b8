namespace Entities.Helper.Enums
{
    /// <summary>
    /// Which mesh a humanoid shows: the full body, the body with the worn devices, a selection
    /// colour, or none.
    /// </summary>
    public enum MeshVisibilityState
    {
        FULLBODY,
        HumanoidBTGloves,
        HumanoidBTHelmet,
        HumanoidBTGloves_BTHelmet,
        HumanoidBTSuit_BTGloves_BTHelmet,
        SelectedSoftColor,
        Off
    }
}
