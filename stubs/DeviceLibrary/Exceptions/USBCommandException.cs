// Stands in for the device library's USBCommandException: a USB command to a device that failed,
// with the device it went to and where it failed.
using System;

namespace DeviceLibrary.Exceptions
{
    public class USBCommandException : Exception
    {
        public readonly string usbHID;
        public readonly int hResult;
        public readonly ErrorCodeTypes errorCodeType;
        public readonly USBErrorInfo errorInfo;

        public USBCommandException(string usbHID, int hResult, ErrorCodeTypes errorCodeType, USBErrorInfo errorInfo, Exception innerException = null)
            : base($"USB command {errorInfo.call} to {errorInfo.productName} failed: {errorInfo.title}", innerException)
        {
            this.usbHID = usbHID;
            this.hResult = hResult;
            this.errorCodeType = errorCodeType;
            this.errorInfo = errorInfo;
        }
    }

    public readonly struct USBErrorInfo
    {
        public readonly string productName;
        public readonly string title;
        public readonly string call;

        public USBErrorInfo(string productName, string title, string call)
        {
            this.productName = productName;
            this.title = title;
            this.call = call;
        }
    }
}
