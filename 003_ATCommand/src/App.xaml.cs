using System.Windows;

namespace AT_Command
{
    public partial class App : Application
    {
    }
}
