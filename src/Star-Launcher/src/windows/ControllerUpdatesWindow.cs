using System.Windows;
using StarLauncher.Models;

namespace StarLauncher
{
    public sealed class ControllerUpdatesWindow : Window
    {
        public ControllerUpdatesWindow(LaunchProfile profile) { }
    }
}
