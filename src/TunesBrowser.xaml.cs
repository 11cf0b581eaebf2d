using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls.Dialogs;
using SAE.J2534;

namespace TelveLia
{
    /// <summary>
    /// Logique d'interaction pour TunesBrowser.xaml
    /// </summary>
    public partial class TunesBrowser : MahApps.Metro.Controls.MetroWindow
    {
        private Data data;
        private string partNumber = "";
        private string vin = "";
        private byte txSequence = 0x0;

        public ProgressDialogController controller = null;
        public Tune selectedTune = null;

        public TunesBrowser(Data data)
        {
            InitializeComponent();
            this.data = data;
            appVersion.Text = data.appVersion;
            currentTask.Text = data.currentTask;
            data.UpdateTaskTB(currentTask);
            progressBar.Visibility = Visibility.Hidden;
            this.Loaded += TunesBrowser_Loaded;
        }

        public void SetTuneList(List<Tune> tunes)
        {
            tuneList.ItemsSource = tunes;
        }

        private async Task OpenController(string title, string message)
        {
            MetroDialogSettings settings = new MetroDialogSettings()
            {
                NegativeButtonText = "OK",
                DialogResultOnCancel = MessageDialogResult.Canceled,
            };
            controller = await this.ShowProgressAsync(title, message, false, settings);
            controller.Canceled += Controller_Canceled;
        }

        private async void Controller_Canceled(object sender, EventArgs e)
        {
            await ((ProgressDialogController)sender).CloseAsync();
            SleepModeManager.AllowSleepMode();
        }

        private async void TunesBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            await OpenController("Identifying your ECU", "Reading the identification of your ECU...");
            Data.driver = "openport";
            if (await Task.Run(IdentifyECU))
            {
                controller.SetMessage("Looking for the tunes of your ECU...");
                data.Fetch(vin, partNumber);
            }
            else
            {
                controller.SetMessage("No answer from the ECU. Please check the cable and turn the ignition ON, then restart the application.");
                controller.SetCancelable(true);
            }
        }

        // Reads the part number (KWP 1A 9B) and the VIN (1A 90) over TP2.0.
        private bool IdentifyECU()
        {
            string dllFileName = "";
            foreach (APIInfo api in APIFactory.GetAPIinfo())
            {
                if (api.Name.ToLower().Contains(Data.driver))
                {
                    dllFileName = api.Filename;
                    break;
                }
            }

            try
            {
                Flasher link = new Flasher { data = data };
                using (TP20 tp20 = new TP20(dllFileName, link))
                {
                    if (!tp20.ChannelSetup())
                    {
                        return false;
                    }
                    txSequence = 0;
                    byte[] identification = ReadIdentification(tp20, link, 0x9B);
                    byte[] vinBytes = ReadIdentification(tp20, link, 0x90);
                    data.rawID = Convert.ToHexString(identification);
                    partNumber = Encoding.ASCII.GetString(identification).Trim('\0', ' ');
                    vin = Encoding.ASCII.GetString(vinBytes).Trim('\0', ' ');
                    link.expectingA8 = true;
                    tp20.SendMessage(new byte[] { 0x00, 0x00, link.txIdPrefix, link.txId, 0xA8 });
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Sends 1A option and returns the data of the answer 5A option, read over as many frames as it takes.
        private byte[] ReadIdentification(TP20 tp20, Flasher link, byte option)
        {
            tp20.SendMessage(new byte[] { 0x00, 0x00, link.txIdPrefix, link.txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x1A, option });
            txSequence = (byte)((txSequence + 1) & 0x0F);
            while (tp20.WaitACK())
            {
            }
            byte[] frame = tp20.GetResponse(0x5A, 0x7F);
            if (frame[7] != 0x5A)
            {
                throw new Exception("Negative answer from the ECU.");
            }
            int length = frame[5] << 8 | frame[6];
            List<byte> answer = new List<byte>(frame.Skip(7));
            while (answer.Count < length)
            {
                answer.AddRange(tp20.GetNextResponse().Skip(5));
            }
            return answer.Skip(2).Take(length - 2).ToArray();
        }

        private void tuneList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            selectedTune = tuneList.SelectedItem as Tune;
            FlashTune.IsEnabled = selectedTune != null;
        }

        private async void FlashTune_Click(object sender, RoutedEventArgs e)
        {
            Data.driver = "openport";
            await OpenController("Flashing " + selectedTune.Name, "This could take a few minutes.");
            await DealerWindow.FlashCalibration(this, controller, data, selectedTune, partNumber, vin, data.smartWriting, data.fullWrite, false);
        }
    }
}
