// Stand-in for MahApps.Metro (a WPF UI library that the registry here does not serve): plain WPF windows
// and controls with only the members that BeldaDor calls. Written from BeldaDor's callers.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MahApps.Metro.Controls.Dialogs;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class ToggleSwitch : CheckBox
    {
        public event RoutedEventHandler Toggled;

        public object Header
        {
            get => Content;
            set => Content = value;
        }

        public bool IsOn
        {
            get => IsChecked == true;
            set => IsChecked = value;
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            Toggled?.Invoke(this, e);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            Toggled?.Invoke(this, e);
        }
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Canceled = -1,
        Negative = 0,
        Affirmative = 1
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        public string NegativeButtonText { get; set; } = "Cancel";
        public MessageDialogResult DialogResultOnCancel { get; set; } = MessageDialogResult.Canceled;
    }

    public static class DialogManager
    {
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            settings ??= new MetroDialogSettings();
            DialogWindow dialog = new DialogWindow(window, title, message);
            MessageDialogResult result = settings.DialogResultOnCancel;
            dialog.AddButton(settings.AffirmativeButtonText, () => { result = MessageDialogResult.Affirmative; dialog.Close(); });
            if (style == MessageDialogStyle.AffirmativeAndNegative)
            {
                dialog.AddButton(settings.NegativeButtonText, () => { result = MessageDialogResult.Negative; dialog.Close(); });
            }
            TaskCompletionSource<MessageDialogResult> shown = new TaskCompletionSource<MessageDialogResult>();
            window.Dispatcher.BeginInvoke(() =>
            {
                dialog.ShowDialog();
                shown.SetResult(result);
            });
            return shown.Task;
        }

        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            ProgressDialogController controller = new ProgressDialogController(window, title, message, settings ?? new MetroDialogSettings());
            controller.SetCancelable(isCancelable);
            return Task.FromResult(controller);
        }
    }

    // A small modal window: title, message, an optional progress bar and a row of buttons.
    internal class DialogWindow : Window
    {
        internal readonly TextBlock Message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        internal readonly ProgressBar Progress = new ProgressBar { Height = 10, Maximum = 1, Margin = new Thickness(0, 0, 0, 10) };
        private readonly StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        internal DialogWindow(Window owner, string title, string message)
        {
            Owner = owner;
            Title = title;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Message.Text = message;
            StackPanel panel = new StackPanel { Margin = new Thickness(15) };
            panel.Children.Add(Message);
            panel.Children.Add(buttons);
            Content = panel;
        }

        internal Button AddButton(string text, Action click)
        {
            Button button = new Button { Content = text, MinWidth = 80, Margin = new Thickness(5, 0, 0, 0) };
            button.Click += (sender, e) => click();
            buttons.Children.Add(button);
            return button;
        }
    }

    // Drives a progress dialog; every member may be called from any thread.
    public class ProgressDialogController
    {
        private readonly DialogWindow dialog;
        private readonly Button cancelButton;

        public event EventHandler Canceled;

        public bool IsOpen { get; private set; } = true;

        internal ProgressDialogController(MetroWindow window, string title, string message, MetroDialogSettings settings)
        {
            dialog = new DialogWindow(window, title, message);
            ((StackPanel)dialog.Content).Children.Insert(1, dialog.Progress);
            cancelButton = dialog.AddButton(settings.NegativeButtonText, () => Canceled?.Invoke(this, EventArgs.Empty));
            dialog.Closed += (sender, e) => IsOpen = false;
            window.Dispatcher.BeginInvoke(() =>
            {
                if (IsOpen)
                {
                    dialog.ShowDialog();
                }
            });
        }

        public double Maximum
        {
            get => dialog.Dispatcher.Invoke(() => dialog.Progress.Maximum);
            set => dialog.Dispatcher.Invoke(() => dialog.Progress.Maximum = value);
        }

        public void SetTitle(string title) => dialog.Dispatcher.Invoke(() => dialog.Title = title);

        public void SetMessage(string message) => dialog.Dispatcher.Invoke(() => dialog.Message.Text = message);

        public void SetProgress(double value) => dialog.Dispatcher.Invoke(() => dialog.Progress.Value = value);

        public void SetCancelable(bool value) =>
            dialog.Dispatcher.Invoke(() => cancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed);

        public Task CloseAsync()
        {
            return dialog.Dispatcher.InvokeAsync(() =>
            {
                if (IsOpen)
                {
                    IsOpen = false;
                    dialog.Close();
                }
            }).Task;
        }
    }
}
