// Stand-in for ControlzEx's ThemeManager (a WPF theming library that the registry here does not serve):
// "Dark.*" themes give an element a dark background and light text. Written from BeldaDor's callers.
using System.Windows.Controls;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        public void ChangeTheme(Control control, string themeName)
        {
            bool dark = themeName.StartsWith("Dark.");
            control.Background = dark ? new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x25)) : Brushes.White;
            control.Foreground = dark ? Brushes.WhiteSmoke : Brushes.Black;
        }
    }
}
