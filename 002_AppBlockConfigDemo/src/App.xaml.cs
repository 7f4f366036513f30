using System.Windows;
using AppBlock.Config;

namespace AppBlock.Config.Demo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
          // Runs before StartupUri opens MainWindow, so this load happens first.
          ConfigManager.LoadConfigurations(0, "C1");
        }
    }
}
