using System.Windows;

namespace WinLogger
{
    public partial class App : Application
    {
    }
}
