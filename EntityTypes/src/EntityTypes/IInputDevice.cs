/*
 * Input device identity as a string ID and an integer product ID. Two extending interfaces add a
 * glove-side flag and suit-variant flags.
 */
namespace EntityTypes
{
    public interface IInputDevice
    {
        string DeviceID { get; }

        int ProductID { get; }
    }

    public interface ISmartgloveInputDevice : IInputDevice
    {
        bool IsRight { get; }
    }

    public interface ISmartsuitProInputDevice : IInputDevice
    {
        bool IsSmartsuitPro2 { get; }
        bool IsGloveReadySuit { get; }
    }
}
