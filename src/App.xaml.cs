/*
 * Program entry: on startup it creates the AppShell, keeps it in Shell for the code that reaches
 * the main window through it, and starts it.
 */
using System.Windows;
using OperationControl.Models;

namespace OperationControl
{
    public partial class App : Application
    {
        public AppShell Shell { get; private set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Shell = new AppShell();
            Shell.Inicializar();
        }
    }
}
