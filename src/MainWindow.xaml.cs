/*
 * Start window: it sets dealer mode from a file named dealer next to the executable, creates the
 * shared Data once loaded, and checks for the J2534 driver. After login it hands Data to either
 * the tune browser or the dealer window and then closes itself.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.IO;
using TelveLia.Properties;
using SAE.J2534;
using System.Diagnostics;
using MahApps.Metro.Controls.Dialogs;

namespace TelveLia
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        private Data data;
        private bool dealerMode = false;

        public MainWindow()
        {
            string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string fileName = "dealer";
            string fullPath = System.IO.Path.Combine(currentDirectory, fileName);

            // Only the file's existence counts; its contents are never read.
            dealerMode = File.Exists(fullPath);

            InitializeComponent();
            if (dealerMode)
            {
                ControlzEx.Theming.ThemeManager.Current.ChangeTheme(this, "Dark.Olive");
            }
            WinSparkle.win_sparkle_set_appcast_url("https://downloads.example/beldador/appdescriptor.rss");
            WinSparkle.win_sparkle_check_update_with_ui();
            appVersion.Text = "V" + "1.3.2";
            currentTask.Text = "Connecting to server...";
            progressBar.Visibility = Visibility.Hidden;
            this.Loaded += MainWindow_Loaded;
        }

        private async void Login(object sender, RoutedEventArgs e)
        {
            // The password needs at least two characters, the email at least one.
            if (this.email.Text.Length > 0 && this.password.Password.Length > 1)
            {
                data.Login(this.email.Text, this.password.Password);
            }
            else
            {
                await this.ShowMessageAsync("Couldn't login", "Please make sure you filled at the fields.");
            }
        }

        public void LoadTuneSelectionWindow()
        {
            MahApps.Metro.Controls.MetroWindow browser = new TunesBrowser(data);
            // The new window is registered with Data and shown before this one closes, so the
            // application keeps an open window.
            data.SetWindow(browser);
            browser.Show();
            this.Close();
        }

        public void LoadDealerWindow()
        {
            MahApps.Metro.Controls.MetroWindow dealerWindow = new DealerWindow(data);
            data.SetWindow(dealerWindow);
            dealerWindow.Show();
            this.Close();
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The worker only queues Data's creation back onto the UI thread, so data stays unset
            // until that queued dispatch runs after this handler's synchronous part.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Dispatcher.BeginInvoke(new Action(() => 
                {
                    data = new Data(currentTask, dealerMode);
                    data.appVersion = appVersion.Text;
                    data.SetWindow(this);
                    this.Activate();
                }));            
            });
            string savedEmail = TelveLia.Properties.Settings.Default.Email;
            if (savedEmail != "")
            {
                this.email.Text = savedEmail;
            }
            bool driverInstalled = false;

            // Installation counts as present only if some J2534 API's lower-cased name contains
            // the expected fragment. If none does, the user is told, and the installer is started
            // by its relative file name.
            foreach (APIInfo api in APIFactory.GetAPIinfo())
            {
                if (api.Name.ToLower().Contains("openport"))
                {
                    driverInstalled = true;
                    break;
                }
            }

            if (!driverInstalled)
            {
                await this.ShowMessageAsync("Driver not found", "You are missing the required driver to use BeldaDor. Click OK to launch the driver installer.");
                Process.Start("openport2_setup_1004341.exe");
            }
        }
    }
}
