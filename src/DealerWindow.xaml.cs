/*
 * Runs the dealer window: a calibration arrives through LoadCalibration, and buttons identify the
 * ECU, read its trouble codes or flash the loaded calibration. Each ECU request goes through
 * CableConnect, which picks the J2534 DLL whose name matches the current driver fragment, then
 * through IdentificationInit, which opens the device and a CAN channel and runs ChannelSetup, the
 * passed request delegate and EndChannel in that order. The request delegates share the negotiated
 * rx/tx ID fields and the two 4-bit sequence counters. They leave their results in partNumber, vin
 * or dtcsRead, which the click handlers read only after the awaited connection finishes. Flashing
 * goes through the static FlashCalibration, which takes all its state as arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net.Http;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using SAE.J2534;
using System.Windows.Threading;
using ControlzEx.Theming;
using SAE.J2534.Exceptions;
using TelveLia.Properties;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Data;
using System.ComponentModel.Design;

namespace TelveLia
{
    /// <summary>
    /// Logique d'interaction pour DealerWindow.xaml
    /// </summary>
    public partial class DealerWindow : MahApps.Metro.Controls.MetroWindow
    {
        private Data data;
        private bool recovery = false;
        private bool fullWrite = false;
        private Calibration loadedCalibration;
        private bool smartWrite = false;
        private string dllFileName = "";

        /// <summary>
        /// Filled by ChannelSetup from its reply and used as bytes 2 and 3 of every later frame:
        /// the tx pair addresses sent frames, and the rx pair sets the receive filter.
        /// </summary>
        private byte rxId;
        private byte rxIdPrefix;
        private byte txId;
        private byte txIdPrefix;
        /// <summary>
        /// Sequence counters kept in 0..15 by the increment helpers; frames carry them added to
        /// 0x10, 0x20 or 0xB0 in byte 4. ChannelSetup and a completed EndChannel reset both to 0.
        /// </summary>
        private byte rxSequence = 0x0;
        private byte txSequence = 0x0;
        private string partNumber = "";
        string softwareNumber = "";
        string vin = "";
        /// <summary>
        /// Driver name fragments tried in order when a session throws; driverIndex selects the one
        /// CableConnect matches against the installed J2534 API names.
        /// </summary>
        string[] drivers = { "openport", "godiag", "passthrupro" };
        int driverIndex = 0;

        private bool dtcsRead = false;
        /// <summary>
        /// flashController is set by FlashCal_Click and closed by Send_OK_SignalToFlasher when its
        /// dialog is cancelled; controller only holds the empty dialog opened on load.
        /// </summary>
        public ProgressDialogController flashController = null;
        public ProgressDialogController controller = null;

        public DealerWindow(Data data)
        {
            ControlzEx.Theming.ThemeManager.Current.ChangeTheme(this, "Dark.Olive");
            InitializeComponent();
            this.data = data;
            appVersion.Text = data.appVersion;
            currentTask.Text = data.currentTask;
            data.UpdateTaskTB(currentTask);
            progressBar.Visibility = Visibility.Hidden;
            // With explicit shutdown, closing this window does not end the application.
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            this.Loaded += DealerWindow_Loaded;
        }

        public void LoadCalibration(Calibration cal)
        {
            if (cal == null) return;
            loadedCalibration = cal;
            calName.Text = loadedCalibration.Description;
            calPartNumber.Text = loadedCalibration.PartNumber;
            Debug("Calibration loaded from server.");
            Debug("");
        }

        private async void DealerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Opens an empty progress dialog and closes it at once without awaiting the close.
            controller = await this.ShowProgressAsync("", "", false, null);
            _ = controller.CloseAsync();
            Debug("Please load a calibration token.");
        }

        public void Debug(string message)
        {
            // Invoke marshals to the UI thread, so Debug can be called from the Task.Run workers
            // that run ECU sessions; the caller blocks until the text is appended.
            Dispatcher.Invoke(() =>
            {
                ConsoleOutput.AppendText(message + Environment.NewLine);
                ConsoleOutput.ScrollToEnd();
            });
        }

        private void ToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            ToggleSwitch toggleSwitch = sender as ToggleSwitch;

            if (toggleSwitch != null)
            {
                if (toggleSwitch.IsOn)
                {
                    smartWrite = true;
                }
                else
                {
                    smartWrite = false;
                }
            }
        }

        private async void ToggleSwitch2_Toggled(object sender, RoutedEventArgs e)
        {
            ToggleSwitch toggleSwitch = sender as ToggleSwitch;
            if (toggleSwitch != null)
            {
                if (toggleSwitch.IsOn)
                {
                    // The warning dialog runs on the dispatcher; any answer other than the
                    // affirmative button turns the switch back off and leaves fullWrite false.
                    await this.Dispatcher.Invoke(async () =>
                    {
                        MetroDialogSettings settings = new MetroDialogSettings()
                        {
                            NegativeButtonText = "Cancel selection",
                            AffirmativeButtonText = "Force full write",
                            DialogResultOnCancel = MessageDialogResult.Canceled,
                        };
                        MessageDialogResult result = await this.ShowMessageAsync("WARNING", "Full write on ME7.1.1 with the C167CS processor can result in a hard brick if the flash fails to write the first segment. Full write is only recommended when flashing a different firmware version. Please refer to the knowledgebase for more information or contact support.", MessageDialogStyle.AffirmativeAndNegative, settings);
                        if (result != MessageDialogResult.Affirmative)
                        {
                            toggleSwitch.IsOn = false;
                        }
                        else
                        {
                            fullWrite = true;
                        }
                    });
                }
                else
                {
                    fullWrite = false;
                }
            }
        }

        private void ToggleSwitch3_Toggled(object sender, RoutedEventArgs e)
        {
            ToggleSwitch toggleSwitch = sender as ToggleSwitch;

            if (toggleSwitch != null)
            {
                if (toggleSwitch.IsOn)
                {
                    recovery = true;
                }
                else
                {
                    recovery = false;
                }
            }
        }

        private void LoadCal_Click(object sender, RoutedEventArgs e)
        {
            Debug("Loading calibration token " + this.token.Text + ". Awaiting reply from server...");
            // The reply is not awaited here; this handler only logs the request and passes the
            // token text on.
            data.LoadToken(this.token.Text);
        }

        private async void idECU_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first so that a non-empty value after the await can only come from this
            // run's SetPartNumber.
            this.partNumber = "";
            Debug("User requested ECU identification...");
            await CableConnect(Identification);
            
            if (this.partNumber != "")
            {
                Debug("");
                Debug("Complete ECU identification data:");
                Debug(partNumber);
                Debug("VIN: " + vin);
            }
            else
            {
                Debug("Couldn't identificate the ECU. Please open a ticket.");
            }

            Debug("");
        }

        private async Task CableConnect(Func<Channel, bool> request)
        {
            // Keeps the filename of the first installed J2534 API whose lower-cased name contains
            // the current driver fragment; if none matches, dllFileName keeps its previous value.
            await Task.Run(() =>
            {
                foreach (APIInfo api in APIFactory.GetAPIinfo())
                {
                    if (api.Name.ToLower().Contains(drivers[driverIndex]))
                    {
                        this.dllFileName = api.Filename;
                        break;
                    }
                }

                return Task.CompletedTask;
            });

            await IdentificationInit(request);
        }

        private async Task IdentificationInit(Func<Channel, bool> request)
        {
            // The whole session runs on a worker thread; the nested usings dispose channel, device
            // and API in that order, also on the early returns.
            await Task.Run(async () =>
            {
                Thread.Sleep(100);
                Thread.Sleep(100);
                try
                {
                    using (SAE.J2534.API API = APIFactory.GetAPI(this.dllFileName))
                    {
                        using (Device Device = API.GetDevice(""))
                        {
                            using (Channel Channel = Device.GetChannel(Protocol.CAN, Baud.CAN, ConnectFlag.CAN_ID_BOTH))
                            {
                                bool channelSetupError = false;
                                bool identificationError = false;

                                if (!ChannelSetup(Channel))
                                {
                                    channelSetupError = true;
                                }

                                if (!channelSetupError)
                                {
                                    if (!request(Channel))
                                    {
                                        identificationError = true;
                                    }
                                }

                                // EndChannel is sent only when setup and request both succeeded;
                                // on either failure the channel is just disposed.
                                if (!channelSetupError && !identificationError)
                                {
                                    EndChannel(Channel);
                                }

                                if (channelSetupError)
                                {
                                    Debug("Couldn't establish connection with ECU");
                                    return Task.CompletedTask;
                                }

                                // The one-second pause comes before the request-error check, so it
                                // runs after a success and after a failed request, but not after a
                                // failed setup.
                                Thread.Sleep(1000);

                                if (identificationError)
                                {
                                    Debug("An error has occured. Couldn't read ECU informations. Please contact support.");
                                    return Task.CompletedTask;
                                }
                                return Task.CompletedTask;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception in the session moves to the next driver fragment and starts
                    // over through CableConnect, which picks a new DLL and re-enters this method.
                    // After the last fragment fails, the index wraps to 0 and no further attempt
                    // is made, so the caller only finds its result fields unset.
                    if (this.driverIndex == drivers.Length - 1)
                    {
                        this.driverIndex = 0;
                    }
                    else
                    {
                        this.driverIndex++;
                        await CableConnect(request);
                        return Task.CompletedTask;
                    }
                }

                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Sends the request, then expects a frame whose byte 4 is 0xB0 plus the new tx sequence.
        /// The next frame is either 0x10, answered with 0xB0 plus the advanced rx sequence before a
        /// third frame must carry 0x20 plus rx sequence, or it already carries 0x20 plus rx
        /// sequence. Either way, that frame goes to ReadPartNumber; any other byte returns false.
        /// Example: right after ChannelSetup, txSequence goes from 0 to 1, so the first reply must
        /// be 0xB1.
        /// </summary>
        private bool Identification(Channel channel)
        {
            channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0x10, 0x00, 0x02, 0x1A, 0x9B });
            incrementTxSequence();
            byte[] rcvMsg = channel.GetMessage().Messages[0].Data;
            if (rcvMsg[4] == 0xB0 + txSequence)
            {
                rcvMsg = channel.GetMessage().Messages[0].Data;
                if (rcvMsg[4] == 0x10)
                {
                    incrementRxSequence();
                    channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0xB0 + rxSequence) });
                    rcvMsg = channel.GetMessage().Messages[0].Data;
                    if (rcvMsg[4] == 0x20 + rxSequence)
                    {
                        return ReadPartNumber(channel, rcvMsg);
                    }
                }
                else if (rcvMsg[4] == 0x20 + rxSequence)
                {
                    return ReadPartNumber(channel, rcvMsg);
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the closing request, and answers and resets both counters only when one reply has
        /// byte 4 equal to 0xB0 plus the new tx sequence and the next read has 0xC2 at index 7;
        /// each check reads a fresh message. The last frame with 0xA8 is sent whatever the replies
        /// were.
        /// </summary>
        private void EndChannel(Channel channel)
        {

            Console.WriteLine("Closing active channel");
            channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x01, 0x82 });
            incrementTxSequence();
            if (channel.GetMessage().Messages[0].Data[4] == 0xB0 + txSequence)
            {
                if (channel.GetMessage().Messages[0].Data[7] == 0xC2)
                {
                    incrementRxSequence();
                    channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0xB0 + rxSequence) });
                    channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x0A + txSequence) });
                    Console.WriteLine("Channel closed.");
                    resetRxSequence();
                    resetTxSequence();
                }
            }
            channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0xA8 });
        }

        private bool ChannelSetup(Channel channel)
        {
            // Counters restart at 0 for every new channel, because the sequence checks in the
            // request methods count from the start of the session.
            resetRxSequence();
            resetTxSequence();
            // Until the IDs are known, only frames on the fixed setup ID pass; the reply's bytes 6
            // to 9 then give rx ID, rx prefix, tx ID and tx prefix.
            channel.StartMsgFilter(new MessageFilter(UserFilterType.PASS, new byte[] { 0x00, 0x00, 0x02, 0x01 }));

            byte[] ID = new byte[] { 0x00, 0x00, 0x02, 0x00, 0x01, 0xC0, 0x00, 0x10, 0x00, 0x03, 0x01 };

            channel.SendMessage(ID);

            byte[] rcv = channel.GetMessage().Messages[0].Data;

            // Replies shorter than 11 bytes fail before indexes 6 to 9 are read.
            if (rcv.Length < 11)
            {
                return false;
            }
            rxId = rcv[6];
            rxIdPrefix = rcv[7];
            txId = rcv[8];
            txIdPrefix = rcv[9];

            // The setup filter is replaced, so from here on only frames on the negotiated receive
            // ID pass.
            channel.ClearMsgFilters();
            channel.StartMsgFilter(new MessageFilter(UserFilterType.PASS, new byte[] { 0x00, 0x00, rxIdPrefix, rxId }));

            channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0xA0, 0x0F, 0xCA, 0xFF, 0x05, 0xFF });


            rcv = channel.GetMessage().Messages[0].Data;

            // The channel counts as open only if this reply has 0xA1 in byte 4; otherwise
            // IdentificationInit reports that no connection was made.
            if (rcv[4] != 0xA1)

            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The first frame contributes its bytes from index 7 on, for example 5 bytes from a
        /// 12-byte frame. Each following frame with byte 4 at 0x20 or more contributes its bytes
        /// from index 5, and the rx counter advances per frame without being checked. The frame
        /// that ends the loop is not added; one more message is read, and only its byte 5 is
        /// appended before the bytes are decoded as ASCII.
        /// </summary>
        private bool ReadPartNumber(Channel channel, byte[] firstBytes)
        {
            LinkedList<byte> partNumberList = new LinkedList<byte>();
            for (int i = 7; i < firstBytes.Length; i++)
            {
                partNumberList.AddLast(firstBytes[i]);
            }

            incrementRxSequence();

            byte[] rcvMsg = channel.GetMessage().Messages[0].Data;
            while (rcvMsg[4] >= 0x20)
            {
                for (int i = 5; i < rcvMsg.Length; i++)
                {
                    partNumberList.AddLast(rcvMsg[i]);
                }
                incrementRxSequence();
                rcvMsg = channel.GetMessage().Messages[0].Data;
            }

            partNumberList.AddLast(channel.GetMessage().Messages[0].Data[5]);

            SetPartNumber(Encoding.ASCII.GetString(partNumberList.ToArray()));

            incrementRxSequence();
            // Answers with 0xB0 plus the advanced rx sequence before ReadVin reuses the channel.
            channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0xB0 + rxSequence) });
            
            return ReadVin(channel);
        }

        /// <summary>
        /// Follows ReadPartNumber's pattern with a different request byte. The frame after the
        /// first matching reply starts the VIN from index 9, frames with byte 4 at 0x20 or more add
        /// their bytes from index 5, and after the loop one more read adds its bytes from index 5.
        /// Returns false, leaving vin unchanged, only when the first reply's byte 4 is not 0xB0
        /// plus the tx sequence.
        /// </summary>
        private bool ReadVin(Channel channel)
        {
            channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x1A, 0x90 });
            Console.WriteLine("Asking for VIN");
            incrementTxSequence();
            byte[] rcvMsg = channel.GetMessage().Messages[0].Data;
            if (rcvMsg[4] == 0xB0 + txSequence)
            {
                LinkedList<byte> vinList = new LinkedList<byte>();
                rcvMsg = channel.GetMessage().Messages[0].Data;
                for (int i = 9; i < rcvMsg.Length; i++)
                {
                    vinList.AddLast(rcvMsg[i]);
                }
                incrementRxSequence();
                rcvMsg = channel.GetMessage().Messages[0].Data;
                while (rcvMsg[4] >= 0x20)
                {
                    for (int i = 5; i < rcvMsg.Length; i++)
                    {
                        vinList.AddLast(rcvMsg[i]);
                    }
                    incrementRxSequence();
                    rcvMsg = channel.GetMessage().Messages[0].Data;
                }
                rcvMsg = channel.GetMessage().Messages[0].Data;
                for (int i = 5; i < rcvMsg.Length; i++)
                {
                    vinList.AddLast(rcvMsg[i]);
                }
                SetVin(Encoding.ASCII.GetString(vinList.ToArray()));
                incrementRxSequence();
                channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0xB0 + rxSequence) });
                return true;
           }else
                return false;
        }

        private void SetPartNumber(string rawPartNumber)
        {
            // Copies the decoded string character by character, so partNumber ends up equal to
            // rawPartNumber, including any non-printing characters decoded from the frames.
            partNumber = "";
            for (int i = 0; i < rawPartNumber.Length; i++)
            {
                partNumber += rawPartNumber[i];
            }
        }

        private void SetVin(string _vin)
        {
            vin = _vin;
        }

        /// <summary>
        /// Wraps 15 to 0, so a byte-4 value such as 0xB0 plus the sequence stays within 0xB0 to
        /// 0xBF; 0x0F plus one becomes 0x00, not 0x10.
        /// </summary>
        private void incrementTxSequence()
        {
            if (txSequence == 0x0F)
            {
                txSequence = 0x00;
            }
            else
                txSequence++;
        }

        private void incrementRxSequence()
        {
            if (rxSequence == 0x0F)
            {
                rxSequence = 0x00;
            }
            else
                rxSequence++;
        }

        private void resetTxSequence()
        {
            txSequence = 0;
        }

        private void resetRxSequence()
        {
            rxSequence = 0;
        }

        private async void dtcs_Click(object sender, RoutedEventArgs e)
        {
            // Reset so that only this run's ReadDtcs can set it, which happens only once a reply
            // starting with 0x58 arrives.
            this.dtcsRead = false;
            Debug("User requested DTC reading...");
            await CableConnect(ReadDtcs);

            if (!this.dtcsRead)
            {
                Debug("Couldn't read the DTCs from the ECU.");
            }

            Debug("");
        }

        // KWP2000 ReadDiagnosticTroubleCodesByStatus: 58 N, then N times DTC high, DTC low, status.
        private bool ReadDtcs(Channel channel)
        {
            channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x04, 0x18, 0x02, 0xFF, 0x00 });
            incrementTxSequence();
            byte[] rcvMsg = channel.GetMessage().Messages[0].Data;
            if (rcvMsg[4] != 0xB0 + txSequence)
            {
                return false;
            }
            rcvMsg = channel.GetMessage().Messages[0].Data;
            // The first data frame contributes its bytes from index 7 and later frames from index
            // 5. The loop runs while the high nibble of byte 4 is 2, so the last frame appended is
            // the first one with a different high nibble.
            List<byte> answer = new List<byte>(rcvMsg.Skip(7));
            while (rcvMsg[4] >> 4 == 0x2)
            {
                incrementRxSequence();
                rcvMsg = channel.GetMessage().Messages[0].Data;
                answer.AddRange(rcvMsg.Skip(5));
            }
            incrementRxSequence();
            channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0xB0 + rxSequence) });

            // A reply that does not start with 0x58 still returns true, so IdentificationInit
            // sends EndChannel, but dtcsRead stays false and dtcs_Click reports the failure.
            if (answer[0] != 0x58)
            {
                return true;
            }
            this.dtcsRead = true;
            if (answer[1] == 0)
            {
                Debug("No DTC stored.");
            }
            for (int i = 0; i < answer[1]; i++)
            {
                // Each code takes three bytes. The top two bits of the high byte index "PCBU" for
                // the letter, and the other 14 bits joined with the low byte give four hex digits.
                // Example: high 0x41, low 0x23 and status 0x20 give 0x41>>6 = 1 → 'C' and
                // (0x01<<8)|0x23 = 0x0123, so the line reads C0123 status 0x20.
                byte high = answer[2 + 3 * i];
                Debug("PCBU"[high >> 6] + ((high & 0x3F) << 8 | answer[3 + 3 * i]).ToString("X4") + " status 0x" + answer[4 + 3 * i].ToString("X2"));
            }
            return true;
        }

        public async void Send_OK_SignalToFlasher(object sender, EventArgs e)
        {
            // Wired to the flash dialog's Canceled event; closes the dialog and allows sleep again
            // after the PreventSleepMode call that FlashCalibration makes before flashing.
            await flashController.CloseAsync();
            SleepModeManager.AllowSleepMode();
        }

        private static bool isSupportedMED9(string pn)
        {
            // Substring match, so a part number containing either fragment anywhere counts; the
            // match is case-sensitive, unlike the upper-cased check in FlashCalibration.
            var med9PNs = new List<string>() { "03H906032", "8P0907115" };

            foreach (string ppn in med9PNs)
            {
                if (pn.Contains(ppn))
                {
                    return true;
                }
            }

            return false;
        }

        private static async Task<bool> DownloadFile(Calibration tune, ProgressDialogController flashController)
        {
            string url = Settings.Default.FilesUrl + tune.url;
            // The download is saved as t.rff in the working directory, replacing any earlier file,
            // and FlashCalibration reopens it by the same name.
            string savePath = "t.rff"; 

            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    HttpResponseMessage response = await httpClient.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        using (FileStream fileStream = File.Create(savePath))
                        {
                            await response.Content.CopyToAsync(fileStream);
                            flashController.SetMessage("Retrieved tune from server. Preparing flashing process...");
                            flashController.Maximum = 1;
                            flashController.SetProgress(1);
                            return true;
                        }
                    }
                    else
                    {
                        // On a failed status or an exception, the dialog becomes cancelable so the
                        // user can close it, and false is returned so nothing is flashed.
                        flashController.SetMessage($"Failed to retrive the tune from the server. Status code: {response.StatusCode}");
                        flashController.SetCancelable(true);
                    }
                }
                catch (Exception ex)
                {
                    flashController.SetMessage("An error has occured while retrieving the tune from the server : " + ex.Message);
                    flashController.SetCancelable(true);
                }
            }
            return false;
        }

        private async void FlashCal_Click(object sender, RoutedEventArgs e)
        {
            if (this.loadedCalibration == null)
            {
                Debug("Please load a calibration token.");
                return;
            }
            // Data.driver is set to the first driver fragment here, whatever driverIndex the ECU
            // sessions last used.
            Data.driver = drivers[0];
            MetroDialogSettings settings = new MetroDialogSettings()
            {
                NegativeButtonText = "OK",

                DialogResultOnCancel = MessageDialogResult.Canceled,
            };
            flashController = await this.ShowProgressAsync("Flashing calibration", "This could take a few minutes.", false, settings);
            flashController.Canceled += Send_OK_SignalToFlasher;

            // Passes the calibration's own part number, not the one read from the ECU, and the VIN
            // from the last identification, which stays empty if none succeeded.
            await FlashCalibration(this, this.flashController, this.data, this.loadedCalibration, this.loadedCalibration.PartNumber, this.vin, this.smartWrite, this.fullWrite, this.recovery);
        }

        // Flashes a calibration (the dealer's) or a tune (the user's): the flasher by part number, the file's download
        // and CRC32 check, the ignition prompts, then the flash session on the server and on the ECU.
        public static async Task FlashCalibration(MahApps.Metro.Controls.MetroWindow window, ProgressDialogController flashController, Data data,
            Calibration calibration, string partNumber, string vin, bool smartWrite, bool fullWrite, bool recovery)
        {
            Flasher flasher;
            bool me711 = false;
            // Order matters: "03H906032" contains "906032", so those part numbers go to MED9TP2
            // and not to ME711TP2. A part number matching neither check falls through to ME17TP2.
            if (isSupportedMED9(partNumber))
            {
                flasher = new MED9TP2(window);
            } else if (partNumber.ToUpper().Contains("906032"))
            {
                flasher = new ME711TP2(window);
                me711 = true;
            }
            else
            {
                flasher = new ME17TP2(window);
            }

            if (await DownloadFile(calibration, flashController))
            {
                Crc32 crc32 = new Crc32();
                String hash = String.Empty;
                // The CRC32 of the downloaded file is rendered as two lower-case hex digits per
                // byte and compared case-insensitively with the calibration's crc32.
                using (FileStream fs = File.Open("t.rff", FileMode.Open))
                    foreach (byte b in crc32.ComputeHash(fs)) hash += b.ToString("x2").ToLower();

                // A crc32 containing '-' skips the check and clears needPatch. Otherwise needPatch
                // is set, and a mismatch stops before any ECU action, showing the computed hash.
                if (!calibration.crc32.Contains('-'))
                {
                    data.needPatch = true;
                    if (calibration.crc32.ToUpper() != hash.ToUpper())
                    {
                        flashController.SetTitle("Error");
                        flashController.SetMessage("File seems corrupted. Please contact support. " + hash.ToUpper());
                        flashController.SetCancelable(true);
                        return;
                    }
                } else
                {
                    data.needPatch = false;
                }

                SleepModeManager.PreventSleepMode();
                // The prompts and the flash run on a worker thread. Each prompt is awaited through
                // the dispatcher, so the OFF prompt closes before the ON prompt appears, and both
                // close before the server calls.
                await Task.Run(async () =>
                {
                    await window.Dispatcher.Invoke(async () =>
                    {
                        await window.ShowMessageAsync("Action required", "Turn ignition to the OFF position. Then click OK.");
                    });

                    await window.Dispatcher.Invoke(async () =>
                    {
                        await window.ShowMessageAsync("Action required", "Turn ignition to the ON position. Then click OK.");
                    });
                    // The VIN lock is requested only when flashingLocked is set, and before
                    // StartFlash.
                    if (data.flashingLocked)
                    {
                        data.VinLock(calibration.Id, vin);
                    }
                    data.StartFlash(calibration.Id, vin, calibration.url);
                    // Flashers other than ME711TP2 get the calibration's block lists. ME711TP2
                    // gets empty lists and the recovery flag, with the smart and full write
                    // choices passed through Data fields instead.
                    if (!me711)
                    {
                        flasher.FlashFile("t.rff", calibration.sa2, calibration.blockStart, calibration.blockEnd, flashController, data);
                    }
                    else
                    {
                        LinkedList<int> start = new LinkedList<int>();
                        LinkedList<int> end = new LinkedList<int>();
                        data.smartWriting = smartWrite;
                        data.fullWrite = fullWrite;
                        flasher.FlashFile("t.rff", calibration.sa2, start, end, flashController, data, recovery);
                    }

                    return Task.CompletedTask;
                });
            }
        }
    }
}
