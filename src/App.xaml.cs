using System.Windows;

namespace Solvelin.Rallydev.Helper
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
