using System.Reflection;
using System.Windows;

namespace ModemTools.Shared
{
    /// <summary>
    /// The About box that the tools open from their system menu: the running program's name and
    /// version. One source, compiled into each tool.
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            Assembly program = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            AssemblyName name = program.GetName();
            txtProduct.Text = program.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? name.Name;
            txtVersion.Text = "Version " + name.Version;
            txtCopyright.Text = program.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;
            if (Application.Current?.MainWindow != this)
            {
                Owner = Application.Current?.MainWindow;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
