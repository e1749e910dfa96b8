// Stands in for the device library's ErrorCodeTypes: which side a failed USB command failed on.
namespace DeviceLibrary
{
    public enum ErrorCodeTypes
    {
        HOST,
        DEVICE,
    }
}
