/*
 * Runs a WPF wizard that activates J2534 pass-thru devices. The constructor scans the installed
 * drivers and fills the device list and the two checkbox lists. The commands move the main window
 * between tabs, and the proxy commands set the WebProxy that WebMgr uses for its server checks.
 * Activation runs in order: ActivateDeviceBegin checks internet reach, GatherInformation1 loads
 * and probes the chosen driver, gatherInformation2 checks the email, and sendToServer sends a
 * pipe-separated record and runs the device and server exchange on a worker task. currentDriver,
 * stored during selection, links the selection step to sendToServer.
 */
using System;
using System.Windows.Input;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Runtime.ExceptionServices;
using System.Collections.ObjectModel;
using UniversalActivator.J2534;
using System.Collections;
using UniversalActivator.Managers;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Data;
using UniversalActivator.PropertyObjects;
using System.Collections.Generic;
using TaskDialogInterop;
using UniversalActivator.Utils;

namespace UniversalActivator.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm/getstarted
    /// </para>
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        #region ICommand Definitions

        /// <summary>
        /// Each command field below stays null until its property is first read, and the same
        /// instance is returned after that. GatherInformation1 is the exception: it builds a new
        /// command on every read.
        /// </summary>
        private ICommand _launchActivateMyDevice;
        private ICommand _gatherInformation2;
        private ICommand _sendToServer;
        private ICommand _exitApplication;
        private ICommand _cancelProxy;
        private ICommand _testAndContinue;
        private ICommand _proxySettings;
        #endregion
        #region Public Commands

        /// <summary>
        /// FindDevicesToBeActivated replaces the whole collection rather than editing it. The
        /// auto-property raises no PropertyChanged when that happens.
        /// </summary>
        public ObservableCollection<LanteNoDriver> ActivatableDevices { get; set;}
        /// <summary>
        /// Written only by _DetermineIfInterentExists. ActivateDeviceBegin and TestAndContinue read
        /// it right after a check to decide which tab comes next.
        /// </summary>
        public bool InternetExists { get; set; }
        public Colors SkinColors { get; set; }

        /// <summary>
        /// The <see cref="WelcomeTitle" /> property's name.
        /// </summary>
        public const string WelcomeTitlePropertyName = "WelcomeTitle";

        /// <summary>
        /// Gets the WelcomeTitle property.
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public string WelcomeTitle
        {
            get
            {
                return _welcomeTitle;
            }

            set
            {
                // Returning early on an equal value means that assigning the same title twice
                // raises PropertyChanged only once.
                if (_welcomeTitle == value)
                {
                    return;
                }

                _welcomeTitle = value;
                RaisePropertyChanged(WelcomeTitlePropertyName);
            }
        }
        #endregion

        /// <summary>
        /// Registry subkey that the SAE J2534 04.04 interface uses to list pass-thru drivers. It is
        /// relative to the LocalMachine hive held in HIVE below.
        /// </summary>
        public const string SUB_HIVE = "SOFTWARE\\PassThruSupport.04.04";
        /// <summary>
        /// Created and scanned in the constructor, and its DriverListRaw feeds ActivatableDevices.
        /// The device calls in the commands and in the worker go through J2534DLL.Instance instead.
        /// </summary>
        private J2534DLL DLL { set; get; }
        /// <summary>
        /// Set by gatherInformation1 when the device needs activation. sendToServer reads it for
        /// GetVersionInformation, and the worker reads its Name for the vendor lookup, so selection
        /// must happen before sending.
        /// </summary>
        private LanteNoDriver currentDriver;
        /// <summary>
        /// Has no storage of its own and reads and writes WebMgr.Proxy directly. Setting it to null
        /// in CancelProxy therefore changes the proxy for every later WebMgr call.
        /// </summary>
        private WebProxy ApplicationProxy { get { return WebMgr.Proxy; } set { WebMgr.Proxy = value; } }
        /// <summary>
        /// Holds both checkbox lists as two entries of one collection, filled in the constructor.
        /// </summary>
        public CompositeCollection HT_PV_Coll { get; set; }

        /// <summary>
        /// SuccessMessage and FailureMessage are prefixes. The worker's continuations put them in
        /// front of the message of each individual outcome in ResultString.
        /// </summary>
        private readonly string SuccessMessage = "Your Device Has Been Activated Successfully. Please press close, and proceed to use the device.";
        private readonly string FailureMessage = "Unfortunately an error occurred.\r\nThe device has not completed the activation process successfully. Please retry this process, or contact support.\r\n";
        private Microsoft.Win32.RegistryKey HIVE = Microsoft.Win32.Registry.LocalMachine;
        private string _welcomeTitle = string.Empty;
        private string _proxyAddress;
        private string _proxyUsername;
        private string _proxyPassword;
        private string _resultString;
        private string _resultLabel;

        /// <summary>
        /// Filled from clItemsPV in the constructor. sendToServer builds the products mask from the
        /// IsChecked values of clItemsPV and clItemsHT, not from these lists.
        /// </summary>
        public List<CheckedListItem> AvailablePresentationObjectsPV { get; set; }
        public List<CheckedListItem> AvailablePresentationObjectsHT { get; set; }
        #region Data (Display Markets) and Sub Data (Level of Experience/Bussiness Description)
        /// <summary>
        /// Each Id is a bit position in the 64-bit products mask built in sendToServer. This group
        /// uses 0 to 17 and clItemsHT uses 32 to 48, so no two items share a bit. For example,
        /// checking Id 2 here and Id 33 in the other list sets bits 2 and 33.
        /// </summary>
        public CheckedListItem[] clItemsPV = new[]
        {
            new CheckedListItem() {Id = 0, IsChecked = false, Name = "Acura \\ Honda"},  
            new CheckedListItem() {Id = 1, IsChecked = false, Name = "Audi \\ VW" }, 
            new CheckedListItem() {Id = 2, IsChecked = false, Name = "BMW \\ Mini"}, 
            new CheckedListItem() {Id = 3, IsChecked = false, Name = "Chrysler \\ Fiat Group"}, 
            new CheckedListItem() {Id = 4, IsChecked = false, Name = "Ford Group"}, 
            new CheckedListItem() {Id = 5, IsChecked = false, Name = "GM Group"}, 
            new CheckedListItem() {Id = 6, IsChecked = false, Name = "Hyundai \\ KIA"}, 
            new CheckedListItem() {Id = 7, IsChecked = false, Name = "Jaguar \\ Land Rover"}, 
            new CheckedListItem() {Id = 8, IsChecked = false, Name = "Mazda"}, 
            new CheckedListItem() {Id = 9, IsChecked = false, Name = "Mercedes-Benz"}, 
            new CheckedListItem() {Id = 10, IsChecked = false, Name = "Mitsubishi"}, 
            new CheckedListItem() {Id = 11, IsChecked = false, Name = "Nissan \\ Infiniti"}, 
            new CheckedListItem() {Id = 12, IsChecked = false, Name = "Porsche"}, 
            new CheckedListItem() {Id = 13, IsChecked = false, Name = "SAAB"}, 
            new CheckedListItem() {Id = 14, IsChecked = false, Name = "Subaru"}, 
            new CheckedListItem() {Id = 15, IsChecked = false, Name = "Suzuki"}, 
            new CheckedListItem() {Id = 16, IsChecked = false, Name = "Toyota \\ Lexus"}, 
            new CheckedListItem() {Id = 17, IsChecked = false, Name = "Volvo"}
        };

        /// <summary>
        /// Ids 32 to 48 keep these items clear of clItemsPV's 0 to 17. Any new item needs an unused
        /// Id below 64, or the BitArray indexer throws.
        /// </summary>
        public CheckedListItem[] clItemsHT = new[] 
        {
            new CheckedListItem() {Id = 32, IsChecked = false, Name = "Allison"}, 
            new CheckedListItem() {Id = 33, IsChecked = false, Name = "Caterpillar"}, 
            new CheckedListItem() {Id = 34, IsChecked = false, Name = "Cummins"}, 
            new CheckedListItem() {Id = 35, IsChecked = false, Name = "Dana"}, 
            new CheckedListItem() {Id = 36, IsChecked = false, Name = "Detroit Diesel"}, 
            new CheckedListItem() {Id = 37, IsChecked = false, Name = "John Deere"}, 
            new CheckedListItem() {Id = 38, IsChecked = false, Name = "Eaton"}, 
            new CheckedListItem() {Id = 39, IsChecked = false, Name = "Freightliner"}, 
            new CheckedListItem() {Id = 40, IsChecked = false, Name = "Hino"}, 
            new CheckedListItem() {Id = 41, IsChecked = false, Name = "International"}, 
            new CheckedListItem() {Id = 42, IsChecked = false, Name = "Isuzu"}, 
            new CheckedListItem() {Id = 43, IsChecked = false, Name = "Kenworth"}, 
            new CheckedListItem() {Id = 44, IsChecked = false, Name = "Mack"}, 
            new CheckedListItem() {Id = 45, IsChecked = false, Name = "Navistar"}, 
            new CheckedListItem() {Id = 46, IsChecked = false, Name = "SAIC"}, 
            new CheckedListItem() {Id = 47, IsChecked = false, Name = "Volvo"}, 
            new CheckedListItem() {Id = 48, IsChecked = false, Name = "Wabco"}
        };

        /// <summary>
        /// Form fields bound to the registration tab. sendToServer turns null into an empty string
        /// and replaces every '|' with '_' before joining them with '|'.
        /// </summary>
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Country { get; set; }
        public string Company { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Phone { get; set; }
        public string Zipcode { get; set; }
        public string Email { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Sent as plain decimal numbers. The constructor sets both to -1, so a choice the user
        /// never made goes out as -1.
        /// </summary>
        public int ReprogrammingExp { get; set; }
        public int BuisnessDescription { get; set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        public MainViewModel()
        {
            SkinColors = new Colors();
            // Sets InternetExists once at start-up. If this succeeds, ActivateDeviceBegin skips
            // its own check later.
            DetermineIfInterentExists();

            DLL = new J2534DLL();

            // Must run before FindDevicesToBeActivated, which copies DLL.DriverListRaw. Otherwise
            // the device list would be built from an unscanned driver list.
            DLL.ScanForDrivers();

            ActivatableDevices = new ObservableCollection<LanteNoDriver>();
            AvailablePresentationObjectsPV = new List<CheckedListItem>();
            // The copy here leaves clItemsPV as the source that sendToServer reads.
            AvailablePresentationObjectsPV.AddRange(clItemsPV);

            AvailablePresentationObjectsHT = new List<CheckedListItem>();
            AvailablePresentationObjectsHT.AddRange(clItemsHT);

            // Both lists are added as separate entries, PV first and then HT.
            HT_PV_Coll = new CompositeCollection();
            HT_PV_Coll.Add(AvailablePresentationObjectsPV);
            HT_PV_Coll.Add(AvailablePresentationObjectsHT);

            // Replaces the empty collection created above with the drivers just scanned.
            FindDevicesToBeActivated();

            //Set to previous defaults
            BuisnessDescription = -1;
            ReprogrammingExp = -1;

            // The chained assignment runs right to left. Each setter sees a null field, so each
            // one raises PropertyChanged with an empty string.
            ProxyAddress = ProxyPassword = ProxyUsername = string.Empty;
        }


        #region Public Properties

        /// <summary>
        /// ProxyAddress, ProxyUsername and ProxyPassword are bound to the proxy tab.
        /// TestAndContinue reads them when it builds the proxy, and CancelProxy empties them.
        /// </summary>
        public string ProxyAddress
        {
            get { return _proxyAddress; }
            set
            {
                if (_proxyAddress == value)
                    return;

                _proxyAddress = value;
                RaisePropertyChanged("ProxyAddress");
            }
        }

        public string ProxyUsername
        {
            get { return _proxyUsername; }
            set
            {
                if (_proxyUsername == value)
                    return;

                _proxyUsername = value;
                RaisePropertyChanged("ProxyUsername");
            }
        }

        public string ProxyPassword
        {
            get { return _proxyPassword; }
            set
            {
                if (_proxyPassword == value)
                    return;

                _proxyPassword = value;
                RaisePropertyChanged("ProxyPassword");
            }
        }



        /// <summary>
        /// The continuations of the worker build this up with +=. The completion path first sets it
        /// to an empty string, but the faulted path only appends to it.
        /// </summary>
        public string ResultString
        {
            get
            {
                return _resultString;
            }

            set
            {
                if (_resultString == value)
                {
                    return;
                }

                _resultString = value;
                RaisePropertyChanged("ResultString");
            }
        }

        /// <summary>
        /// Heading shown on the results tabs. GatherInformation1, the worker continuations and the
        /// device query failure in sendToServer set it.
        /// </summary>
        public string ResultLabel
        {
            get
            {
                return _resultLabel;
            }

            set
            {
                if (_resultLabel == value)
                {
                    return;
                }

                _resultLabel = value;
                RaisePropertyChanged("ResultLabel");
            }
        }

        #endregion

        #region ICommands

        #region View Commands

        /// <summary>
        /// Gets the LaunchActivateMyDevice command.
        /// </summary>
        public ICommand LaunchActivateMyDevice
        {
            get
            {
                // Lazy creation, so the same command object is bound each time the view reads the
                // property.
                if (_launchActivateMyDevice == null)
                {
                    _launchActivateMyDevice = new RelayCommand(
                        param => this.ActivateDeviceBegin(), param => true);
                }

                return _launchActivateMyDevice;
            }
        }


        /// <summary>
        /// The command parameter is the ListBox itself, not its selected item. CanExecute is true
        /// only when a ListBox is passed and it has a selection, so the cast below sees a non-null
        /// item. The item must be a LanteNoDriver, or the cast throws.
        /// </summary>
        public RelayCommand<ListBox> GatherInformation1
        {
            get { return new RelayCommand<ListBox>(v => 
                {
                    LanteNoDriver sel = (LanteNoDriver) v.SelectedItem;

                    // The driver must be loaded before PTERASEDEVICE, because that call goes to
                    // whichever driver J2534DLL.Instance has loaded.
                    J2534DLL.Instance.LoadDriver(sel);

                    // Status 0 means the device is already activated, and the results tab is
                    // shown. Status 7 sends the user into the registration steps. Any other status
                    // does nothing, and the window stays on the selection tab. The worker in
                    // sendToServer reads the same codes.
                    var status = J2534DLL.Instance.PTERASEDEVICE(0x0001);

                    if (status == 0)
                    {
                        SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.ResultsTrue);
                        ResultLabel = "Device Activated";
                        ResultString = "The device is activated and ready for use. \r\n\r\n"; 
                    }
                    else if (status == 7)
                    {
                        //we MUST gather information
                        gatherInformation1(sel);

                    }

                }, v => (v != null && v.SelectedItem != null) ); }
        }

        public ICommand GatherInformation2
        {
            get
            {
                if (_gatherInformation2 == null)
                {
                    _gatherInformation2 = new RelayCommand(
                        param => this.gatherInformation2(), param => true);
                }

                return _gatherInformation2;
            }
        }

        public ICommand SendToServer
        {
            get
            {
                if (_sendToServer == null)
                {
                    _sendToServer = new RelayCommand(
                        param => sendToServer(), param => true);
                }

                return _sendToServer;
            }
        }

        /// <summary>
        /// Environment.Exit ends the process at once with code 0. No window-closing handlers run
        /// first.
        /// </summary>
        public ICommand ExitApplication
        {
            get
            {
                if (_exitApplication == null)
                {
                    _exitApplication = new RelayCommand(
                        param => System.Environment.Exit(0),
                            param => true);
                }

                return _exitApplication;
            }
        }

        #endregion

        /// <summary>
        /// Clears WebMgr's proxy and the three bound fields, then returns to the main tab. Later
        /// checks go out without the proxy that was set here.
        /// </summary>
        public ICommand CancelProxy
        {
            get
            {
                if (_cancelProxy == null)
                {
                    _cancelProxy = new RelayCommand(
                        param =>
                            {
                                ApplicationProxy = null; 
                                ProxyAddress = ProxyPassword = ProxyUsername = string.Empty;
                                SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.LayoutRoot);
                            }, param => true);
                }

                return _cancelProxy;
            }
        }

        public ICommand TestAndContinue
        {
            get
            {
                if (_testAndContinue == null)
                {
                    _testAndContinue = new RelayCommand(
                        param =>
                            {
                                // A blank address builds no proxy. Any proxy set earlier stays in
                                // place, and the address field is set to null before the
                                // reachability check below.
                                if (string.IsNullOrWhiteSpace(ProxyAddress))
                                {
                                    ProxyAddress = null;
                                }
                                else
                                {
                                    try
                                    {
                                        // A malformed address makes new Uri throw. The catch then
                                        // shows the error and returns, leaving the window on the
                                        // proxy tab and the earlier proxy unchanged.
                                        ApplicationProxy = new WebProxy {Address = new Uri(ProxyAddress),
                                                                          Credentials = new NetworkCredential {UserName = ProxyUsername, Password = ProxyPassword}};
                                    }
                                    catch (Exception eX)
                                    {
                                        TaskDialog.Show(new TaskDialogOptions
                                        {
                                            Owner = SettingsMgr.Instance.MainWindowReference,
                                            Title = "Error In Proxy Setup",
                                            Content = "There was an error in setting up the new proxy.\r\n" + eX.Message,
                                            MainInstruction = "Error in Proxy Setup",
                                            CustomButtons = new[] { "&Ok" },
                                            MainIcon = VistaTaskDialogIcon.Error,
                                            FooterText = "Proxy Requirements Wrong",
                                            FooterIcon = VistaTaskDialogIcon.Error
                                        });

                                        return;
                                    }
                                }
                                //Reaffirm both no matter what.
                                _DetermineIfInterentExists();

                                // When the server can be reached, the wizard goes back to the main
                                // tab and no dialog is shown.
                                if (InternetExists)
                                {                                    
                                    SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.LayoutRoot);
                                    return;
                                }

                                //Server not reached need to try default
                                var sel = TaskDialogInterop.TaskDialog.Show(new TaskDialogOptions
                                {
                                    Owner = SettingsMgr.Instance.MainWindowReference,
                                    Title = "Server Can Not Be Reached",
                                    MainInstruction = "Can Not Reach Server",
                                    Content = "Please check your proxy settings. Try setting your internet explorer proxy settings and running this program again.",
                                    CustomButtons = new[] { "&Ok", "&Attempt Anyways" },
                                    MainIcon = VistaTaskDialogIcon.Error,
                                    FooterText = "Activation Server Timeout",
                                    FooterIcon = VistaTaskDialogIcon.Error
                                });

                                // CustomButtonResult is the index of the pressed button in
                                // CustomButtons: 0 for Ok and 1 for Attempt Anyways. Only 1 leaves
                                // the proxy tab. Ok, or closing the dialog, keeps the user on it
                                // to edit the settings.
                                if (sel.CustomButtonResult.HasValue)
                                {
                                    if (sel.CustomButtonResult.Value == 1)
                                    {
                                        SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.LayoutRoot);
                                    }
                                }

                                
                                        
                            }, param => true);
                }

                return _testAndContinue;
            }
        }

        /// <summary>
        /// Only switches to the proxy tab. Nothing is applied until TestAndContinue or CancelProxy
        /// runs.
        /// </summary>
        public ICommand ProxySettings
        {
            get
            {
                if (_proxySettings == null)
                {
                    _proxySettings = new RelayCommand(
                        param => 
                            {
                                SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.ProxySettingsRoot);
                            }, param => true);
                }

                return _proxySettings;
            }
        }
        #endregion

        #region New Controller Definitions

        /// <summary>
        /// Builds a new collection from DLL.DriverListRaw on each call. The list reflects the
        /// drivers found by the last ScanForDrivers, which runs only in the constructor.
        /// </summary>
        private void FindDevicesToBeActivated()
        {
            ActivatableDevices = new ObservableCollection<LanteNoDriver>(DLL.DriverListRaw);            
        }

        /// <summary>
        /// Shows the first registration tab and stores the driver for sendToServer. A null driver
        /// ends the process with exit code 1 after the dialog.
        /// </summary>
        private void gatherInformation1(LanteNoDriver SelectedDriver)
        {
            //Jump into part two of the activation process..
            SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.Activate1);

            //Set the selected driver to the current driver for activation
            currentDriver = SelectedDriver;

            if (currentDriver == null)
            {
                TaskDialogInterop.TaskDialog.Show(new TaskDialogOptions
                {
                    Owner = SettingsMgr.Instance.MainWindowReference,
                    Title = "Critical Error",
                    MainInstruction = "Driver Failed",
                    Content = "The driver selection has failed. Unfortunately, the driver is not valid. The application will close after pressing OK. If you receive this message again please call support.",
                    CustomButtons = new[] { "&Ok" },
                    MainIcon = VistaTaskDialogIcon.Error,
                    FooterText = "Activation Server Timeout",
                    FooterIcon = VistaTaskDialogIcon.Error
                });

                // Environment.Exit does not return, so the return after it is never reached at run
                // time.
                Environment.Exit(1);
                return;
            }


        }

        /// <summary>
        /// Checks only the email field. Any other field may stay null, and sendToServer turns it
        /// into an empty string.
        /// </summary>
        private void gatherInformation2()
        {
            var emailAddress = Email;
            if (emailAddress == null || !Regex.IsMatch(emailAddress.ToLower(), @"\A[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\z"))
            {
                // The dialog blocks until Ok, and the return keeps the user on the current tab to
                // correct the email.
                TaskDialogInterop.TaskDialog.Show(new TaskDialogOptions
                {
                    Owner = SettingsMgr.Instance.MainWindowReference,
                    Title = "Data Failure",
                    MainInstruction = "Please ensure that the email field has been filled out correctly.",
                    CustomButtons = new[] { "&Ok" },
                    MainIcon = VistaTaskDialogIcon.Error
                }); return;
            }

            //Last responde to the UI Saying everything is ok. 
            SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.Activate2);

        }

        /// <summary>
        /// This attribute lets this method's own catch blocks receive corrupted-state exceptions,
        /// such as access violations, on .NET Framework 4 and later. The lambdas passed to the task
        /// are separate methods and are not covered by it.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void sendToServer()
        {
            //Last confimrations
            string strSN;
            string deviceName;
            // The same options object is shown twice. The first dialog asks for the device to be
            // unplugged and powered down, and the second, after Content is changed, asks for it to
            // be plugged back in. Each Show blocks until Ok is pressed.
            TaskDialogInterop.TaskDialogOptions tOptions = new TaskDialogInterop.TaskDialogOptions
            {
                Owner = SettingsMgr.Instance.MainWindowReference,
                Title = "Last Checks...",
                MainInstruction = "Before We Begin",
                Content = "Lets take a second and do some final checks.\r\n\r\nRemove the device from the computer;\r\nDisconnect all power sources (vehicle \\ pc) from the unit.\r\nPress OK when the device is removed. ",
                CustomButtons = new[] { "&Ok" },
                MainIcon = VistaTaskDialogIcon.Information,
            };
            TaskDialogInterop.TaskDialog.Show(tOptions);

            tOptions.Content = "Plug in the device to the computer. Press OK when ready. ";

            TaskDialogInterop.TaskDialog.Show(tOptions);

            //Change all of the strings to ensure an expected string is returned from activation
            // A field the user left empty is still null and is sent empty. Email passed the check
            // in gatherInformation2, so it is never null here.

            FirstName = (FirstName ?? string.Empty).Replace("|", "_");
            // The pipe is the field separator of the record built below. A company entered as
            // "A|B" becomes "A_B", so the server still receives exactly one field for it.
            LastName = (LastName ?? string.Empty).Replace("|", "_");
            Country = (Country ?? string.Empty).Replace("|", "_");
            Company = (Company ?? string.Empty).Replace("|", "_");
            Address = (Address ?? string.Empty).Replace("|", "_");
            City = (City ?? string.Empty).Replace("|", "_");
            State = (State ?? string.Empty).Replace("|", "_");
            Phone = (Phone ?? string.Empty).Replace("|", "_");
            Zipcode = (Zipcode ?? string.Empty).Replace("|", "_");
            Email = Email.Replace("|", "_");

            // The sending tab is shown before the device is queried, so a failed query below moves
            // on from this tab to the failure tab.
            SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.SendToServer);

            var dataToSend = new StringBuilder();

            dataToSend.Append("{DTV2}|");
            dataToSend.Append(FirstName + "|");
            dataToSend.Append(LastName + "|");
            dataToSend.Append(Country + "|");
            dataToSend.Append(Company + "|");
            dataToSend.Append(Address + "|");
            dataToSend.Append(City + "|");
            dataToSend.Append(State + "|");
            dataToSend.Append(Phone + "|");
            dataToSend.Append(Zipcode + "|");
            dataToSend.Append(Email + "|");
            dataToSend.Append(BuisnessDescription + "|");
            dataToSend.Append(ReprogrammingExp + "|");

            //Parse the "products of intereste" string

            #region Parse Products
            BitArray ba = new BitArray(64, false);
            // BitArray starts all false, and only Ids 0 to 17 and 32 to 48 are written. Bits 18 to
            // 31 and 49 to 63 therefore stay zero, and unchecked items clear their own bit.
            foreach (var item in clItemsPV)
            {
                ba[item.Id] = item.IsChecked;
            }

            foreach (var item in clItemsHT)
            {
                ba[item.Id] = item.IsChecked;
            }
            // Each list item's Id is used as a bit index into a 64-bit mask, which is then packed
            // into one Int64 and sent as a decimal number. Ids must stay between 0 and 63, or the
            // BitArray indexer throws ArgumentOutOfRangeException. Each item has an Id, and so a
            // bit, of its own.
            long interestedProducts = BitArrayUtils.GetValueFromBitArrayInt64(ba, false, true);
            #endregion
            // The mask goes out as a decimal Int64. If only the item with Id 2 were checked and
            // bit i counted as 2^i, the field would read "4".
            dataToSend.Append(interestedProducts.ToString() + "|");

            // Fills strSN and deviceName from the driver chosen in gatherInformation1. A non-zero
            // return stops here with the failure tab, and nothing is sent to the server.
            if (J2534Functions.GetVersionInformation(currentDriver, out strSN, out deviceName) != 0)
            {
                ResultLabel = "Device Activation Status: Failure";
                ResultString = "Querying the device has failed. Please unplug the device, plug it back in and try again. If this continues, please contact support.";
                SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.ResultsFalse);

                return;
            }
            // Base64 keeps any '|' or non-ASCII character in the device name from breaking the
            // record, because its output uses only ASCII letters, digits, '+', '/' and '='.
            dataToSend.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(deviceName)));

            //Send file to the activation server
            Stream sGenerator = new MemoryStream();
            // Encoding.ASCII replaces every character above 127 with '?'. Non-ASCII letters in the
            // form fields arrive as '?', while the Base64 part passes unchanged.
            byte[] strOut = Encoding.ASCII.GetBytes(dataToSend.ToString());
            sGenerator.Write(strOut, 0, strOut.Length);
            try
            {
                // Captured here, on the UI thread, so both continuations run on that thread and
                // can set bound properties and switch tabs. With no synchronization context this
                // call throws, and the outer catch reports it.
                TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();

                #region Threaded Activation Routine

                // The worker runs on a thread-pool thread and builds an AsyncResults. Every path
                // in its body returns one, so only an exception thrown from inside a catch block
                // leaves the task faulted.
                var uiTask = Task.Factory.StartNew(() =>
                    {
                        Thread.Sleep(2000);

                        AsyncResults results = new AsyncResults();

                        // Tri-state probe result: true for status 0 (already activated), false for
                        // status 7 (needs activation), null for any other status. It also stays
                        // null if something throws before the probe finishes. Each failure message
                        // below is chosen from this value.
                        bool? TimeForPTERASE = null;

                        try
                        {
                            WebRequest.GetSystemWebProxy();

                            // Probes the device again, as GatherInformation1 did, because it was
                            // unplugged and plugged back in since then.
                            var deviceAlreadyActivated = J2534DLL.Instance.PTERASEDEVICE(0x0001);

                            if (deviceAlreadyActivated == 0)
                            {
                                TimeForPTERASE = true;
                            }
                            else if(deviceAlreadyActivated == 7)
                            {
                                TimeForPTERASE = false;
                            }
                            else
                            { 
                                TimeForPTERASE = null; //undetermined
                            }

                            

                            if (TimeForPTERASE.HasValue)
                            {
                                // IsActivated starts from the probe only when the status was 0 or
                                // 7. Otherwise it keeps the value AsyncResults sets at
                                // construction.
                                results.IsActivated = TimeForPTERASE.Value;
                            }
                            //Send file to the activation server
                            WebMgr.SendFile(sGenerator, strSN);

                            if (WebMgr.ResultValue)
                            {
                                //Check to see if using external scheme
                                if (SettingsMgr.Instance.UseExternalActivationScheme)
                                {
                                    VendorProduct vpData = DTSpec.GetElroLioVendorIDByProductName(currentDriver.Name);

                                    if (vpData != null)
                                    {

                                        string partOfSN = string.Empty;
                                        // Only serials longer than ten characters are cut to
                                        // StringExtens.Right(strSN, 10), and a trailing letter in
                                        // that piece is removed. A serial of ten characters or
                                        // fewer leaves partOfSN empty, and an empty string is
                                        // sent.
                                        if (strSN.Length > 10)
                                        {
                                            partOfSN = StringExtens.Right(strSN, 10);

                                            if (char.IsLetter(partOfSN[partOfSN.Length - 1]))
                                            {
                                                partOfSN = partOfSN.Substring(0, partOfSN.Length - 1);
                                            }
                                        }

                                        // The reply must split on '|' into exactly four parts: a
                                        // status, two integers and a string passed to
                                        // DTWIPEDEVICE. Any other count fails. For example,
                                        // "S|12|34|abc" gives p1 = 12 and p2 = 34, while "F|0|0|x"
                                        // is a refusal.
                                        string[] returnData = WebMgr.Activate(partOfSN, GetDeviceType(vpData.UpdateCode)).Split(new[] { '|' });

                                        if (returnData.Length != 4)
                                        {
                                            results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsFalse;
                                            results.ActionResult = false;
                                            results.ActionResultMessage = "Activation Failed; Results from the Activation Server were unexpected. Please try again and check that your internet connection is obstructed.";
                                            return results;
                                        }

                                        // Only an exact "F" counts as a refusal. Any other first
                                        // part, including an empty one, goes on to parsing.
                                        if (returnData[0].Equals("F"))
                                        {
                                            results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsFalse;
                                            results.ActionResult = false;
                                            results.ActionResultMessage = "Activation Failed; The Activation server can not activate this device. Please try again. If it does not succeed, please call support. ";
                                            return results;
                                        }

                                        try
                                        {
                                            // int.Parse throws for a non-numeric or out-of-range
                                            // part. The catch below turns that, or any exception
                                            // from DTWIPEDEVICE, into the "invalid data" failure.
                                            int p1 = int.Parse(returnData[1]);
                                            int p2 = int.Parse(returnData[2]);

                                            // A return of 0 from the device counts as success. Any
                                            // other value gives the "could not activate" failure.
                                            if (J2534DLL.Instance.DTWIPEDEVICE(p1, p2, returnData[3]) == 0)
                                            {
                                                results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsTrue;
                                                results.ActionResult = true;
                                                results.ActionResultMessage = "Activation Was Successful.";
                                                results.IsActivated = true;
                                                return results;
                                            }
                                            else
                                            {
                                                results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsFalse;
                                                results.ActionResult = false;
                                                results.ActionResultMessage = "Activation Failed; The Activation application could not activate this device; Please ensure all prompts are followed.";
                                                return results;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsFalse;
                                            results.ActionResult = false;
                                            results.ActionResultMessage = "Activation Failed; The Activation server responded with invalid data. Please try again. ";
                                            return results;
                                        }
                                    }
                                    else
                                    {
                                        results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsFalse;
                                        results.ActionResult = false;
                                        results.ActionResultMessage = "Activation Failed; This activator can not activate your device.";
                                        return results;
                                    }
                                }
                                else
                                {
                                    // In the non-external scheme the device is changed only if the
                                    // first probe gave 0 or 7. A re-probe that still returns 7
                                    // gets the second PTERASEDEVICE call. Any other re-probe value
                                    // is reported as "Already Activated" with ActionResult true. A
                                    // non-zero result from the second call falls through to the
                                    // failure block below.
                                    if (TimeForPTERASE.HasValue)
                                    {
                                        if (J2534DLL.Instance.PTERASEDEVICE(0x0001) == 7)
                                        {
                                            if (J2534DLL.Instance.PTERASEDEVICE(0x13913453) == 0)
                                            {
                                                results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsTrue;
                                                results.ActionResult = true;
                                                results.ActionResultMessage = "Activation Was Successful.";
                                                results.IsActivated = true;
                                                return results;
                                            }
                                        }
                                        else
                                        {
                                            results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsTrue;
                                            results.ActionResult = true;
                                            results.ActionResultMessage = "Already Activated";
                                            return results;
                                        }
                                    }


                                }

                            }

                            // Reached when the upload reported no success, when the local step did
                            // not return 0, or when the probe status was unknown. Message choice:
                            // null probe gives the device-communication message. Otherwise a
                            // non-empty WebMgr.WebException is appended to the already-activated
                            // or not-activated text. For example, status 7 with an exception text
                            // of "timed out" yields the "NOT activated" message ending in "timed
                            // out".
                            results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsFalse;
                            results.ActionResult = false;
                            if (!TimeForPTERASE.HasValue)
                            {
                                results.ActionResultMessage =
                                    "Could not communicate with your device. Please power cycle your device and try again. If this continues please call support.";

                            }
                            else if (WebMgr.WebException != string.Empty)
                            {
                                if (TimeForPTERASE.HasValue)
                                {
                                    if (TimeForPTERASE.Value == true)
                                    {
                                        results.ActionResultMessage =
                                            "Communication with the device succeeded, but there was no response from the web server. Your device is already activated, but, your registration information was not captured. \r\nException:" +
                                            WebMgr.WebException;
                                    }
                                    else
                                    {
                                        results.ActionResultMessage =
                                            "Communication with the device succeeded, but there was no response from the web server. Your device is NOT activated and your registration information was not captured. Please check to see if your internet connection isn't blocked and try again.\r\nException:" +
                                            WebMgr.WebException;

                                    }
                                }
                                else
                                {
                                    results.ActionResultMessage =
                                        "Communication failed.  Please power cycle your device, and check to see if you have an active internet connection before trying again.\r\nException:" +
                                        WebMgr.WebException;
                                }
                            }
                            else
                            {
                                if (TimeForPTERASE.HasValue)
                                {
                                    if (TimeForPTERASE.Value == true)
                                    {

                                        results.ActionResultMessage =
                                            "Communication with the device succeeded, but there was no response from the web server. Your device is already activated, but, your registration information was not captured.";
                                    }
                                    else
                                    {
                                        results.ActionResultMessage =
                                            "Communication with the device succeeded, but there was no response from the web server. Your device is NOT activated and your registration information was not captured. Please check to see if your internet connection isn't blocked and try again.";
                                    }
                                }
                                else
                                {
                                    results.ActionResultMessage =
                                        "Communication failed.  Please power cycle your device, and check to see if you have an active internet connection before trying again.";
                                }
                            }
                            return results;

                        }
                        catch (WebException wEx)
                        {
                            results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsFalse;
                            results.ActionResult = false;
                            if (TimeForPTERASE.HasValue)
                            {
                                if (TimeForPTERASE.Value == true)
                                {

                                    results.ActionResultMessage =
                                        "Communication with the device succeeded, but there was no response from the web server. Your device is already activated, but, your registration information was not captured.\r\nWeb Exception Occurred:" +
                                        wEx.Message;
                                }
                                else
                                {
                                    results.ActionResultMessage =
                                        "Communication with the device succeeded, but there was no response from the web server. Your device is NOT activated and your registration information was not captured. Please check to see if your internet connection isn't blocked and try again.\r\nWeb Exception Occurred:" +
                                        wEx.Message;
                                }
                            }
                            else
                            {
                                results.ActionResultMessage =
                                    "Communication failed.  Please power cycle your device, and check to see if you have an active internet connection before trying again.\r\nWeb Exception Occurred:" +
                                    wEx.Message;
                            }
                            return results;

                        }
                        catch (Exception eX)
                        {
                            results.SwitchToGrid = SettingsMgr.Instance.MainWindowReference.ResultsFalse;
                            results.ActionResult = false;

                            if (TimeForPTERASE.HasValue)
                            {
                                if (TimeForPTERASE.Value == true)
                                {

                                    results.ActionResultMessage =
                                        "Communication with the device succeeded, but there was no response from the web server. Your device is already activated, but, your registration information was not captured.\r\nException Occurred:" +
                                        eX.Message;
                                }
                                else
                                {
                                    results.ActionResultMessage =
                                        "Communication with the device succeeded, but there was no response from the web server. Your device is NOT activated and your registration information was not captured. Please check to see if your internet connection isn't blocked and try again.\r\nException Occurred:" +
                                        eX.Message;
                                }
                            }
                            else
                            {
                                results.ActionResultMessage =
                                    "Communication failed.  Please power cycle your device, and check to see if you have an active internet connection before trying again.\r\nWeb Exception Occurred:" +
                                    eX.Message;
                            }
                            return results;
                        }


                    });

                // Runs on the UI scheduler only when the worker returned normally, so t.Result can
                // be read without throwing.
                uiTask.ContinueWith(t =>
                    {
                        // Cleared first because the lines below append to it with +=.
                        ResultString = string.Empty;
                        if (t.Result != null)
                        {
                            // The worker sets SwitchToGrid on each return path it has, so the tab
                            // switches here. The null checks further down only decide a tab when
                            // it is missing.
                            if (t.Result.SwitchToGrid != null)
                            {
                                SettingsMgr.Instance.MainWindowReference.SwitchToTab(t.Result.SwitchToGrid);
                            }

                            // The label depends on two flags. Activated with ActionResult true
                            // reads "Success." Activated with ActionResult false reads "Activated;
                            // Data not Captured." and adds the start-menu note. A device not
                            // marked activated gets "Activation Status: Failure."
                            if (t.Result.IsActivated)
                            {
                                if (t.Result.ActionResult)
                                {
                                    ResultLabel = "Activation Status: Success.";
                                }
                                else
                                {
                                    ResultLabel = "Activation Status: Activated; Data not Captured.";
                                    ResultString += "The activator has been installed on your PC. You may rerun the activator from the start menu.\r\n\r\n"; 
                                }
                               
                                
                                
                            }
                            else
                            {
                                ResultLabel = string.Format("Activation Status: {0}.",
                                                            (t.Result.IsActivated ? "Success" : "Failure"));

                            }


                            // For example, an initial status of 0 followed by the "Already
                            // Activated" path gives IsActivated and ActionResult both true. The
                            // label reads "Activation Status: Success." and ResultString becomes
                            // SuccessMessage, a line break, then "Already Activated".
                            if (t.Result.ActionResult)
                            {
                                ResultString += SuccessMessage + "\r\n" +
                                                t.Result.ActionResultMessage;
                                if (t.Result.SwitchToGrid == null)
                                    SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.ResultsTrue);
                            }
                            else
                            {
                                ResultString += FailureMessage + "\r\n" + t.Result.ActionResultMessage;
                                if (t.Result.SwitchToGrid == null)
                                {
                                    ResultLabel = "Device Activation Status: Failure";
                                    SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.ResultsFalse);
                                }
                            }


                        }
                    }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, scheduler);

                // Runs only when the worker faulted. Handle with a predicate that returns true
                // marks every inner exception as handled, so the AggregateException is not
                // rethrown as an unobserved task exception.
                uiTask.ContinueWith(t =>
                    {
                        t.Exception.Handle(exception => true);

                        // A faulted task has no Result, so its first exception is shown instead.
                        SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.ResultsFalse);
                        ResultLabel = "Device Activation Status: Failure";
                        // Appends rather than replaces, so any text already in ResultString stays
                        // in front of the failure message.
                        ResultString = ResultString + FailureMessage + "\r\n" + t.Exception.InnerException.Message;
                    }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, scheduler);


                #endregion                
            }
            catch (Exception eX)
            {
                // Catches only exceptions thrown on the UI thread inside the try, such as from the
                // scheduler capture or the task setup. Failures inside the worker arrive through
                // the faulted continuation instead.
                TaskDialogInterop.TaskDialog.Show(new TaskDialogOptions { Owner = SettingsMgr.Instance.MainWindowReference, Title = "Critical Error", MainInstruction = "Error", Content = eX.Message + "\r\n" + eX.StackTrace, CustomButtons = new[] { "&Ok" }, MainIcon = VistaTaskDialogIcon.Error, FooterText = "Activation Server Timeout", FooterIcon = VistaTaskDialogIcon.Error });
            }

        }

        /// <summary>
        /// With UseHWDeviceType set, the device type comes from the loaded driver: the first two
        /// bytes of a four-byte buffer are read low byte first. Bytes 0x34 and 0x12 give 52 + 256 ×
        /// 18 = 4660. A non-zero driver result, or the setting being off, uses the vendor table
        /// value instead.
        /// </summary>
        private string GetDeviceType(int deviceTypeFromTable)
        {
            string deviceType = "";
            if (SettingsMgr.Instance.UseHWDeviceType)
            {
                byte[] buf = new byte[4];
                // Marshal.SizeOf of a byte is 1, so four bytes of unmanaged memory are allocated,
                // matching the four bytes copied back.
                IntPtr pnt = Marshal.AllocHGlobal((Marshal.SizeOf(buf[0]) * buf.Length));
                int result = J2534DLL.Instance.DTGETDEVICETYPE(pnt);
                // The copy and free run whether or not the call succeeded. On failure the computed
                // value is then replaced by the table value.
                Marshal.Copy(pnt, buf, 0, 4);
                Marshal.FreeHGlobal(pnt);

                deviceType = ((long)buf[0] + 256 * (long)buf[1]).ToString();
                if (result != 0)
                {
                    deviceType = deviceTypeFromTable.ToString();
                }
            }
            else
            {
                deviceType = deviceTypeFromTable.ToString();
            }

            return deviceType;
        }

        /// <summary>
        /// The connection is checked again only if the last check failed. If it still fails,
        /// Attempt Anyways (button 1) goes to device selection without refreshing the device list.
        /// Ok, or closing the dialog, returns to the main tab. On success the device list is
        /// rebuilt from the scanned drivers.
        /// </summary>
        private void ActivateDeviceBegin()
        {
            if (!InternetExists)
            {
                _DetermineIfInterentExists();
            }

            if (!InternetExists)
            {
                TaskDialogInterop.TaskDialogResult sel = TaskDialogInterop.TaskDialog.Show(new TaskDialogOptions
                {
                    Owner = SettingsMgr.Instance.MainWindowReference,
                    Title = "Internet Required",
                    MainInstruction = "Internet Required",
                    Content = "Please ensure that you can reach the internet without obstruction; If you believe this is in error, press activate again.",
                    CustomButtons = new[] { "&Ok", "&Attempt Anyways" },
                    MainIcon = VistaTaskDialogIcon.Error,
                    FooterText = "Activation Server Timeout",
                    FooterIcon = VistaTaskDialogIcon.Error
                });

                if (sel.CustomButtonResult.HasValue)
                {
                    if (sel.CustomButtonResult.Value == 1)
                    {
                        SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.LayoutDeviceSelection);
                        return;                        
                    }
                }
                SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.LayoutRoot);
                //User has shown us that they can not activate this with an internet connection/http access. At this point we have to let them stop this activation process
                return;
                
            }
            else
            {
                //We can activate the device from here on out!
                SettingsMgr.Instance.MainWindowReference.SwitchToTab(SettingsMgr.Instance.MainWindowReference.LayoutDeviceSelection);
                FindDevicesToBeActivated();
            }
        }

        #endregion

        #region Background Tasks


        /// <summary>
        /// Runs the check and ignores its returned bool. The outcome is kept only in
        /// InternetExists.
        /// </summary>
        private void DetermineIfInterentExists()
        {
            _DetermineIfInterentExists();
        }

        /// <summary>
        /// Matches the BackgroundWorker DoWork signature and passes the check's bool back through
        /// e.Result. The check also sets InternetExists from the worker's thread.
        /// </summary>
        void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = _DetermineIfInterentExists();
        }

        /// <summary>
        /// Stores the result in InternetExists and returns it, so the caller can use either one.
        /// </summary>
        private bool _DetermineIfInterentExists()
        {
            InternetExists = WebMgr.DetermineIfInternetExists();
            return InternetExists;            
        }

        #endregion
    }
}
