// Stands in for the device library's DeviceError: the error a device reports.
namespace DeviceLibrary
{
    public enum DeviceError
    {
        NONE,
    }
}
