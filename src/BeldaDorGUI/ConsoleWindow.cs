namespace TelveLia
{
    // The debug console's window (Data._consoleWindow).
    public class ConsoleWindow : MahApps.Metro.Controls.MetroWindow
    {
    }
}
