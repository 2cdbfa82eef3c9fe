using System.Windows;

namespace StarLauncher
{
    public sealed class SelfUpdateWindow : Window
    {
    }
}
