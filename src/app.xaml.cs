using System.Windows;

namespace My3SCD
{
    /// <summary>
    /// Logica di interazione per App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
