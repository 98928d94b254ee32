using System.Windows;
using System.Windows.Controls;
using UniversalActivator.Managers;
using UniversalActivator.ViewModel;

namespace UniversalActivator
{
    /// <summary>
    /// The wizard's window: each step is one of its named grids, and one shows at a time.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            SettingsMgr.Instance.MainWindowReference = this;
            InitializeComponent();
            DataContext = new MainViewModel();
            SwitchToTab(LayoutRoot);
        }

        public void SwitchToTab(Grid part)
        {
            foreach (Grid step in Steps.Children)
            {
                step.Visibility = step == part ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
