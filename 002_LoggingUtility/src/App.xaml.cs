using System.Windows;

namespace LoggingUtility
{
    public partial class App : Application
    {
    }
}
