using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using UniversalActivator.ViewModel;

namespace UniversalActivator.J2534
{
    /// <summary>
    /// Finds the J2534 drivers registered on this machine, loads the chosen one and calls the
    /// device functions it exports.
    /// </summary>
    public class J2534DLL
    {
        /// <summary>
        /// The J2534 code returned when no driver is loaded or the driver lacks the function.
        /// </summary>
        public const int ERR_DEVICE_NOT_CONNECTED = 0x08;

        private delegate int PtEraseDevice(int code);
        private delegate int DtGetDeviceType(IntPtr buffer);
        private delegate int DtWipeDevice(int p1, int p2, string code);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);

        private IntPtr _library = IntPtr.Zero;
        private LanteNoDriver _loadedDriver;

        /// <summary>
        /// The wrapper made last, so that every caller reaches the driver it loaded.
        /// </summary>
        public static J2534DLL Instance { get; private set; }

        public List<LanteNoDriver> DriverListRaw { get; private set; }

        public J2534DLL()
        {
            DriverListRaw = new List<LanteNoDriver>();
            Instance = this;
        }

        /// <summary>
        /// Reads the J2534 04.04 registry layout: vendor keys under SUB_HIVE, each with device
        /// keys that hold Name and FunctionLibrary.
        /// </summary>
        public void ScanForDrivers()
        {
            DriverListRaw.Clear();
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(MainViewModel.SUB_HIVE))
            {
                if (root == null)
                {
                    return;
                }

                foreach (string vendorKey in root.GetSubKeyNames())
                {
                    using (RegistryKey vendor = root.OpenSubKey(vendorKey))
                    {
                        foreach (string deviceKey in vendor.GetSubKeyNames())
                        {
                            using (RegistryKey device = vendor.OpenSubKey(deviceKey))
                            {
                                string name = device.GetValue("Name") as string;
                                string library = device.GetValue("FunctionLibrary") as string;
                                if (name != null && library != null)
                                {
                                    DriverListRaw.Add(new LanteNoDriver { Name = name, FunctionLibrary = library });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the driver's library in place of the one loaded before; false when it cannot
        /// be loaded.
        /// </summary>
        public bool LoadDriver(LanteNoDriver driver)
        {
            if (driver == _loadedDriver && _library != IntPtr.Zero)
            {
                return true;
            }

            if (_library != IntPtr.Zero)
            {
                FreeLibrary(_library);
            }

            _library = LoadLibrary(driver.FunctionLibrary);
            _loadedDriver = _library == IntPtr.Zero ? null : driver;
            return _library != IntPtr.Zero;
        }

        /// <summary>
        /// 0x0001 asks the device's status (0 activated, 7 not); any other code tries to unlock it.
        /// </summary>
        public int PTERASEDEVICE(int code)
        {
            var function = GetFunction<PtEraseDevice>("PTERASEDEVICE");
            return function == null ? ERR_DEVICE_NOT_CONNECTED : function(code);
        }

        /// <summary>
        /// Writes the device type into a 4-byte buffer, low byte first; 0 when it was read.
        /// </summary>
        public int DTGETDEVICETYPE(IntPtr buffer)
        {
            var function = GetFunction<DtGetDeviceType>("DTGETDEVICETYPE");
            return function == null ? ERR_DEVICE_NOT_CONNECTED : function(buffer);
        }

        /// <summary>
        /// Hands the activation server's answer to the device; 0 when the device is activated.
        /// </summary>
        public int DTWIPEDEVICE(int p1, int p2, string code)
        {
            var function = GetFunction<DtWipeDevice>("DTWIPEDEVICE");
            return function == null ? ERR_DEVICE_NOT_CONNECTED : function(p1, p2, code);
        }

        /// <summary>
        /// The loaded driver's export as a delegate, or null when there is none.
        /// </summary>
        internal T GetFunction<T>(string name) where T : class
        {
            IntPtr address = _library == IntPtr.Zero ? IntPtr.Zero : GetProcAddress(_library, name);
            return address == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(address);
        }
    }
}
