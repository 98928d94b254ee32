using System;
using System.Text;

namespace UniversalActivator.J2534
{
    /// <summary>
    /// Standard J2534 calls made through the driver that J2534DLL.Instance loads.
    /// </summary>
    public static class J2534Functions
    {
        private delegate int PassThruOpen(IntPtr name, out uint deviceId);
        private delegate int PassThruClose(uint deviceId);
        private delegate int PassThruReadVersion(uint deviceId, StringBuilder firmwareVersion, StringBuilder dllVersion, StringBuilder apiVersion);

        /// <summary>
        /// Opens the driver's device, reads its versions and closes it again. The device reports
        /// its serial number as the firmware version and its name as the DLL version. Returns 0
        /// when both were read, else the J2534 error.
        /// </summary>
        public static int GetVersionInformation(LanteNoDriver driver, out string serialNumber, out string deviceName)
        {
            serialNumber = deviceName = null;
            J2534DLL dll = J2534DLL.Instance;
            if (!dll.LoadDriver(driver))
            {
                return J2534DLL.ERR_DEVICE_NOT_CONNECTED;
            }

            var open = dll.GetFunction<PassThruOpen>("PassThruOpen");
            var close = dll.GetFunction<PassThruClose>("PassThruClose");
            var readVersion = dll.GetFunction<PassThruReadVersion>("PassThruReadVersion");
            if (open == null || close == null || readVersion == null)
            {
                return J2534DLL.ERR_DEVICE_NOT_CONNECTED;
            }

            uint deviceId;
            int result = open(IntPtr.Zero, out deviceId);
            if (result != 0)
            {
                return result;
            }

            // J2534 version strings are at most 80 characters.
            var firmware = new StringBuilder(80);
            var dllVersion = new StringBuilder(80);
            var apiVersion = new StringBuilder(80);
            result = readVersion(deviceId, firmware, dllVersion, apiVersion);
            close(deviceId);
            if (result == 0)
            {
                serialNumber = firmware.ToString();
                deviceName = dllVersion.ToString();
            }

            return result;
        }
    }
}
