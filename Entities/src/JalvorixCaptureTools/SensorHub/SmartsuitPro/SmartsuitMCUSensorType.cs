namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    /// <summary>
    /// Suit sensors, valued by their one-byte bus address (branch in bits 5-7, link in bits 0-4);
    /// Unknown is 255, an address no sensor uses.
    /// </summary>
    public enum SmartsuitMCUSensorType : byte
    {
        LeftHip = 0,
        LeftUpperLeg = 1,
        LeftLowerLeg = 2,
        LeftFoot = 3,
        LeftChest = 32,
        LeftShoulder = 33,
        LeftUpperArm = 34,
        LeftLowerArm = 35,
        LeftHand = 36,
        Head = 64,
        RightChest = 96,
        RightShoulder = 97,
        RightUpperArm = 98,
        RightLowerArm = 99,
        RightHand = 100,
        RightHip = 128,
        RightUpperLeg = 129,
        RightLowerLeg = 130,
        RightFoot = 131,
        Unknown = 255
    }
}
