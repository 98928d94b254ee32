using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using UniversalActivator.J2534;
using UniversalActivator.ViewModel;
using Xunit;

namespace UniversalActivator.Tests
{
    /// <summary>
    /// Runs the program's J2534 classes against the stand-in device that tests/run builds.
    /// </summary>
    public class J2534Tests
    {
        [DllImport("j2534device")]
        private static extern void StubSetActivated(int on);

        /// <summary>
        /// Registers a driver as a J2534 04.04 driver is registered on Windows, then scans as the
        /// view model does and returns the driver the scan found under that name.
        /// </summary>
        private static LanteNoDriver RegisterAndScan(string vendor, string name, string library)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MainViewModel.SUB_HIVE + "\\" + vendor + "\\" + name))
            {
                key.SetValue("Name", name);
                key.SetValue("FunctionLibrary", library);
            }

            var dll = new J2534DLL();
            dll.ScanForDrivers();
            return dll.DriverListRaw.Single(driver => driver.Name == name);
        }

        private static LanteNoDriver StandIn()
        {
            return RegisterAndScan("Stand-in Vendor", "Stand-in Pass-Thru", Environment.GetEnvironmentVariable("STUB_J2534_LIBRARY"));
        }

        [Fact]
        public void ScanListsTheRegisteredDevice()
        {
            Assert.Equal(Environment.GetEnvironmentVariable("STUB_J2534_LIBRARY"), StandIn().FunctionLibrary);
        }

        [Fact]
        public void DeviceStaysLockedUntilATestActivatesIt()
        {
            LanteNoDriver driver = StandIn();
            Assert.True(J2534DLL.Instance.LoadDriver(driver));
            Assert.Equal(7, J2534DLL.Instance.PTERASEDEVICE(0x0001));
            Assert.Equal(7, J2534DLL.Instance.PTERASEDEVICE(0x13913453));
            Assert.Equal(7, J2534DLL.Instance.DTWIPEDEVICE(1, 2, "code"));

            StubSetActivated(1);
            try
            {
                Assert.Equal(0, J2534DLL.Instance.PTERASEDEVICE(0x0001));
            }
            finally
            {
                StubSetActivated(0);
            }
        }

        [Fact]
        public void VersionInformationCarriesSerialNumberAndName()
        {
            Environment.SetEnvironmentVariable("STUB_J2534_SERIAL", "SN-TEST-000042");
            Environment.SetEnvironmentVariable("STUB_J2534_NAME", "Bench Device");
            LanteNoDriver driver = StandIn();
            string serialNumber, deviceName;

            // Twice: the first read must close the device it opened.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(0, J2534Functions.GetVersionInformation(driver, out serialNumber, out deviceName));
                Assert.Equal("SN-TEST-000042", serialNumber);
                Assert.Equal("Bench Device", deviceName);
            }
        }

        [Fact]
        public void DeviceTypeIsWrittenLowByteFirst()
        {
            Environment.SetEnvironmentVariable("STUB_J2534_TYPE", "0x1234");
            LanteNoDriver driver = StandIn();
            J2534DLL.Instance.LoadDriver(driver);
            IntPtr buffer = Marshal.AllocHGlobal(4);
            try
            {
                Assert.Equal(0, J2534DLL.Instance.DTGETDEVICETYPE(buffer));
                Assert.Equal(0x34, Marshal.ReadByte(buffer, 0));
                Assert.Equal(0x12, Marshal.ReadByte(buffer, 1));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void DriverWhoseLibraryIsMissingAnswersNotConnected()
        {
            LanteNoDriver driver = RegisterAndScan("Missing Vendor", "Missing Pass-Thru", "/nonexistent/libmissing.so");
            string serialNumber, deviceName;

            Assert.False(J2534DLL.Instance.LoadDriver(driver));
            Assert.Equal(J2534DLL.ERR_DEVICE_NOT_CONNECTED, J2534DLL.Instance.PTERASEDEVICE(0x0001));
            Assert.NotEqual(0, J2534Functions.GetVersionInformation(driver, out serialNumber, out deviceName));
        }
    }
}
