using System;
using System.Configuration;

namespace UniversalActivator.Managers
{
    /// <summary>
    /// The window the wizard runs in and the switches read from the app's settings.
    /// </summary>
    public class SettingsMgr
    {
        private static readonly SettingsMgr _instance = new SettingsMgr();

        public static SettingsMgr Instance
        {
            get { return _instance; }
        }

        public MainWindow MainWindowReference { get; set; }

        /// <summary>
        /// Read the device type from the hardware rather than from DTSpec's table.
        /// </summary>
        public bool UseHWDeviceType { get; private set; }

        /// <summary>
        /// Activate through the activation server's answer rather than the fixed unlock code.
        /// </summary>
        public bool UseExternalActivationScheme { get; private set; }

        private SettingsMgr()
        {
            // A missing setting reads as false.
            UseHWDeviceType = Convert.ToBoolean(ConfigurationManager.AppSettings["UseHWDeviceType"]);
            UseExternalActivationScheme = Convert.ToBoolean(ConfigurationManager.AppSettings["UseExternalActivationScheme"]);
        }
    }
}
