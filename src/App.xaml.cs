using System.Windows;

namespace UniversalActivator
{
    public partial class App : Application
    {
    }
}
