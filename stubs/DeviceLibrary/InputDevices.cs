// Stands in for the device library's InputDevices: the kind of device, generic (Smartsuit,
// Smartgloves) or specific (model, glove side). Both spellings the callers use are kept; a pair of
// names for one kind shares one value.
namespace DeviceLibrary
{
    public enum InputDevices
    {
        Unknown = 0,
        Smartsuit = 1,
        SmartsuitPro = 2,
        SmartsuitPro2 = 3,
        SmartsuitGloveReady = 4,
        Smartgloves = 5,
        SMARTGLOVE = Smartgloves,
        SmartgloveLeft = 6,
        SMARTGLOVE_LEFT_HAND = SmartgloveLeft,
        SmartgloveRight = 7,
        SMARTGLOVE_RIGHT_HAND = SmartgloveRight,
        CoilPro = 8,
        FaceCapture = 9,
    }
}
