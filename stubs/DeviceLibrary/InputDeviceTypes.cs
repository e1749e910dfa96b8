// Stands in for the device library's InputDeviceTypes: the kind of input an actor can be paired
// with. Both spellings the callers use are kept; a pair of names for one kind shares one value.
namespace DeviceLibrary
{
    public enum InputDeviceTypes
    {
        Unknown = 0,
        SmartsuitPro = 1,
        ValidationSmartsuit = 2,
        SmartgloveLeft = 3,
        SMARTGLOVE_LEFT = SmartgloveLeft,
        SmartgloveRight = 4,
        SMARTGLOVE_RIGHT = SmartgloveRight,
        FaceCapture = 5,
        COIL_PRO = 6,
        OPTITRACK = 7,
        KINECT = 8,
        PERCEPTION_NEURON = 9,
    }
}
