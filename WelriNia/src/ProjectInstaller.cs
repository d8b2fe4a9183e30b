/*
 * RunInstaller(true) lets AssemblyInstaller find this class; its constructor builds the
 * LocalSystem, auto-start service installers.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace WelriNia
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
