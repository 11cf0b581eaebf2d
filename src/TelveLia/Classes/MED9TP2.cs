using BCB2000Decompressor;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using MoreLinq;
using MoreLinq.Extensions;
using Org.BouncyCastle.Crypto.Signers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml.Linq;

namespace TelveLia
{
    public class MED9TP2 : Flasher
    {
        enum SessionResponse
        {
            REJECT, POSITIVE, NEED_SECURITY_ACCESS
        }
        private byte[] byteArray;
        private string hexContent;
        private const string KEY = "YOUR_TRANSFER_KEY";
        private byte rxSequence = 0;
        private byte txSequence = 0;
        int chunkSize = 255;
        private byte[] sa2InstructionTape;
        protected LinkedList<byte[]> blocks = new();
        protected LinkedList<int> blockStart = new();
        protected LinkedList<int> blockEnd = new();
        int CHUNK_SIZE = 0xFFF;
        readonly uint[] Crc32Table = new uint[256];
        TP20 tp20;
        ProgressDialogController controller = null;
        MahApps.Metro.Controls.MetroWindow window = null;
        byte speed_interval = 5;
        private byte[] bootLoaderBlockPatched;
        string transferMessage = "";

        public MED9TP2(MahApps.Metro.Controls.MetroWindow window)
        {
            this.window = window;
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320 : 0);
                }
                Crc32Table[i] = crc;
            }
        }
        private async void SetupController(string msg)
        {
            var settings = new MetroDialogSettings()
            {
                NegativeButtonText = "OK",
                DialogResultOnCancel = MessageDialogResult.Canceled
            };
            TunesBrowser tb = (TunesBrowser)window;
            await window.Dispatcher.Invoke(async () =>
            {
                controller = await window.ShowProgressAsync("Flashing " + tb.selectedTune.Name, msg, false, settings: settings);
            });
        }
        #region CRC

        public byte[] CalculateCRC32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc = (crc >> 8) ^ Crc32Table[(crc & 0xFF) ^ b];
            }
            crc ^= 0xFFFFFFFF;
            byte[] crcBytes = new byte[2];
            crcBytes[0] = (byte)(crc >> 8);
            crcBytes[1] = (byte)(crc);
            return crcBytes;
        }

        #endregion

        #region Communication 
        private void EndChannel()
        {
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x01, 0x82 });
            incrementTxSequence();
            while (tp20.WaitACK())
            {
            }
            byte[] response = tp20.GetResponse(new byte[] { 0xC2, 0x7F });
            if (response[7] == 0xC2)
            {
                tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x0A + txSequence) });
                Console.WriteLine("Channel closed.");
                resetRxSequence();
                resetTxSequence();
            }
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0xA8 });
        }
        #endregion

        public override async void FlashFile(string inputFilePath, byte[] sa2InstructionTape, LinkedList<int> blockStart, LinkedList<int> blockEnd, ProgressDialogController controller,Data data,bool recovery)
        {
            this.data = data;
            if (data.flashingSpeed != 0)
            {
                speed_interval = data.flashingSpeed;
            }
            while (true)
            {
                this.sa2InstructionTape = sa2InstructionTape;
                this.controller = controller;
                controller.SetProgress(0.0);
                try
                {
                if (blocks.Count == 0)
                {
                    if (!LoadBlocks(inputFilePath))
                    {
                        controller.SetMessage("Unsupported bootloader, please contact support.");
                        controller.SetCancelable(true);
                        return;
                    }
                }
                    string DllFileName = "";
                    foreach (SAE.J2534.APIInfo api in SAE.J2534.APIFactory.GetAPIinfo())
                    {
                        if (api.Name.ToLower().Contains(Data.driver))
                        {
                            DllFileName = api.Filename;
                            break;
                        }
                    }
                    if (DllFileName == "")
                    {
                        controller.SetMessage("We couldn't find the driver, please re-install the application or contact the support");
                        controller.SetCancelable(true);
                        break;
                    }
                    if (blocks.Count == 3){
                        await window.Dispatcher.Invoke(async () =>
                        {
                            await window.ShowMessageAsync("INFO", "This is the first part of the patching process which is required for 2007-2008. After the patch has been flashed, you can flash the tune.");
                        });
                    }
                    if (blocks.Count == 6)
                    {
                        await window.Dispatcher.Invoke(async () =>
                        {
                            await window.ShowMessageAsync("INFO", "This is a complete flash that include a patch to support our tuning in 2007-2008 ECUs. This initial flash will take more time than a normal flash. Please make sure to use a charger.");
                        });
                    }
                    bool restartFlash = false;
#region RePro
                    while (true)
                    {
                        bool restartChannel = false;
                        using (tp20 = new(DllFileName, this,1))
                        {
                            controller.SetMessage("Staring channel setup for reprogramming.");
                            controller.Maximum = 1.0;
                            if (!tp20.ChannelSetup())
                            {
                                controller.SetMessage("Negative response from ECU for communication setup. Contact support.");
                                controller.SetCancelable(true);
                                return;
                            }
                            resetTxSequence();
                            resetRxSequence();
                            controller.SetProgress(1.0);
                            controller.SetMessage("Positive response for channel setup.");
                            controller.SetMessage("Starting diagnostic session for reprogramming.");
                            controller.SetProgress(0.0);
                            checkForBrick = true;
                            SessionResponse diagnosticSessionStatus = SessionResponse.REJECT;
                            InitID(155);
                            InitID(144);
                            expectingA8 = true;
                            EndChannel();
                            expectingA8 = false;
                            tp20.A8 = false;
                            controller.SetMessage("Preparing flashing process.");
                            Delay(10);
#region Reprog
#region EngineCutOff
                            while (true)
                            {
                                tp20.receivedMessages.Clear();
                                if (tp20.ChannelSetup())
                                {
                                    break;
                                }
                                else if(brickedECU)
                                {
                                    await window.Dispatcher.Invoke(async () =>
                                    {
                                        await window.ShowMessageAsync("Action required", "ECU appears to be soft-bricked. Please turn OFF the ignition. Then click OK.");
                                    });
                                    await window.Dispatcher.Invoke(async () =>
                                    {
                                        await window.ShowMessageAsync("Action required", "Please turn ON the ignition. Then click OK.");
                                    });
                                    brickedECU = false;
                                }
                                else
                                {
                                    controller.SetMessage("Negative response from ECU for communication setup. Contact support.");
                                    controller.SetCancelable(true);
                                    return;
                                }
                            }
#endregion
#region StartSession
                            resetTxSequence();
                            resetRxSequence();
                            do
                            {
                                try
                                {
                                    diagnosticSessionStatus = StartDiagnosticSession(false, 0x85);
                                }
                                catch (Exception e)
                                {
                                    controller.SetMessage("An error has occured : " + e.Message + ". Please try again, if the error persists contact support for assistance.");
                                    controller.SetCancelable(true);
                                    return;
                                }
                                if (!recovery && diagnosticSessionStatus == SessionResponse.REJECT)
                                {
                                    await window.Dispatcher.Invoke(async () =>
                                    {
                                        await window.ShowMessageAsync("Action required", "Negative response from ECU for programming session 0x89. Please turn OFF the ignition. Then click OK.");
                                    });
                                    await window.Dispatcher.Invoke(async () =>
                                    {
                                        await window.ShowMessageAsync("Action required", "Please turn ON the ignition. Then click OK.");
                                    });
                                    controller.SetMessage("Please wait 5 seconds.");
                                    Delay(5);
                                    recovery = true;
                                    restartFlash = true;
                                    break;
                                }
                                else if (diagnosticSessionStatus == SessionResponse.REJECT)
                                {
                                    controller.SetMessage("Negative response from ECU for programming session. Contact support.");
                                    controller.SetCancelable(true);
                                    return;
                                }

                                else if (diagnosticSessionStatus == SessionResponse.NEED_SECURITY_ACCESS)
                                {
                                    controller.SetProgress(0.0);
                                    controller.SetMessage("Passing security checks...");
                                    if (!StartSeed())
                                    {
                                        await window.Dispatcher.Invoke(async () =>
                                        {
                                            await window.ShowMessageAsync("Action required", "Passing security check failed (0x03). Please turn OFF the ignition. Then click OK.");
                                        });
                                        controller.SetMessage("Please wait 5s.");
                                        Delay(5);
                                        await window.Dispatcher.Invoke(async () =>
                                        {
                                            await window.ShowMessageAsync("Action required", "Please turn ON the ignition. Then click OK.");
                                        });
                                        restartChannel = true;
                                        break;
                                    }
                                    else
                                    {
                                        controller.SetProgress(1.0);
                                        controller.SetMessage("Passing security check completed. Switching to diagnostic session 0x85.");
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            } while (diagnosticSessionStatus == SessionResponse.NEED_SECURITY_ACCESS);
                            if (restartFlash)
                            {
                                break;
                            }
                            if (restartChannel)
                            {
                                continue;
                            }
#endregion
#region ProgramSession
                            controller.SetProgress(1.0);
                            controller.SetMessage("Diagnostic session started. Preparing programming session.");
                            expectingA8 = true;
                            while (!tp20.A8)
                            {
                                tp20.ReceiveMessage();
                            }
                            expectingA8 = false;
                            tp20.A8 = false;
                            Delay(6);
                            controller.SetProgress(0.0);
                            if (!tp20.ChannelSetup())
                            {
                                controller.SetMessage("Negative response from ECU for communication setup. Contact support.");
                                controller.SetCancelable(true);
                                return;
                            }
                            resetTxSequence();
                            resetRxSequence();
                            controller.SetProgress(1.0);
                            controller.SetMessage("ME7.1.1 Programming session READY.");
                            try
                            {
                                if (!StartSeed())
                                {
                                    controller.SetMessage("SEED error. Contact support.");
                                    controller.SetCancelable(true);
                                    return;
                                }
                            }
                            catch (Exception e)
                            {
                                controller.SetMessage("An error has occured : " + e.Message + ". Please try again, if the error persists contact support for assistance.");
                                controller.SetCancelable(true);
                                return;
                            }
#endregion
#region WriteMemory
                            for (int i = 0; i < blocks.Count; i++)
                            {
                                controller.SetProgress(0.0);
                                transferMessage = $"Writing block {i + 1}/{blocks.Count}... This could take a few minutes.";
                                controller.SetMessage(transferMessage);
                                int startAdd = this.blockStart.ElementAt(i);
                                int endAdd = this.blockEnd.ElementAt(i);
                                if (blocks.Count == 3)
                                {
                                    startAdd = this.blockStart.ElementAt(i);
                                    endAdd = this.blockEnd.ElementAt(i);
                                }
                                else if (blocks.Count == 6){
                                    if (i == 5)
                                    {
                                        continue;
                                    }
                                    if (i < 3)
                                    {
                                        startAdd = this.blockStart.ElementAt(i);
                                        endAdd = this.blockEnd.ElementAt(i);
                                    }else if (i == 3)
                                    {
                                        startAdd = 0x800000;
                                        endAdd = 0x8DFFFF;
                                    }
                                    else if (i == 4)
                                    {
                                        startAdd = 0x8E0000;
                                        endAdd = 0x8FFFFF;
                                    }
                                }
                                byte[] crc32bChecksum = CalculateCRC32(blocks.ElementAt(i));
                                if (data.smartWriting)
                                {
                                    if (Checksum(startAdd, endAdd, crc32bChecksum[0], crc32bChecksum[1]))
                                    {
                                        continue;
                                    }

                                }
                                if (!RequestDownload(startAdd, endAdd))
                                {
                                    controller.SetMessage($"RequestDownload failed for block {i + 1}/{blocks.Count}. Please contact support.");
                                    controller.SetCancelable(true);
                                    return;
                                }
                                controller.SetProgress(0.0);
                                controller.SetMessage($"Erasing sector {i + 1} from flash memory. This can takes a few seconds.");
                                if (!EraseFlash(startAdd, endAdd))
                                {
                                    controller.SetMessage($"Block {i + 1} failed to erase. Please contact support");
                                    controller.SetCancelable(true);
                                    return;
                                }
                                controller.SetProgress(0.0);
                                controller.SetMessage($"Writing block {i + 1} / {blocks.Count} into flash memory...");
                                if (!TransferData(blocks.ElementAt(i),i == 1))
                                {
                                    controller.SetMessage($"Transfer data failed for block {i + 1}. Please contact support.");
                                    controller.SetCancelable(true);
                                    return;
                                }
                                Thread.Sleep(10);
                                controller.SetMessage($"Validating writing for block {i + 1}/{blocks.Count}... This could take a few seconds.");
                                if (!Checksum(startAdd, endAdd, crc32bChecksum[0], crc32bChecksum[1]))
                                {
                                    controller.SetMessage($"Error in writing for block {i + 1} : checksum mismatch. Please contact support.");
                                    controller.SetCancelable(true);
                                    return;
                                }
                                controller.SetProgress(1.0);
                                controller.SetMessage($"Block {i + 1} successfully writted !");

                                Thread.Sleep(10);
                            }
#endregion

#region EndCommunication
                            EndCommunication();
                            break;
#endregion
#endregion
                        }
                    }
#endregion
                    if (restartFlash)
                    {
                        continue;
                    }
                    await window.Dispatcher.Invoke(async () =>
                    {
                        await window.ShowMessageAsync("Action required", "Please turn ignition OFF. Then click OK.");
                    });
                    controller.SetMessage("Please wait 5 seconds.");
                    Delay(5);
                    await window.Dispatcher.Invoke(async () =>
                    {
                        await window.ShowMessageAsync("Action required", "Please turn ignition ON. Then click OK.");
                    });
                    controller.SetMessage("The tune has been successfuly flashed!");
                    data.CompleteFlash();
                    controller.SetCancelable(true);
                    break;
                }
                catch (Exception ex)
                {
                    controller.SetMessage("An error has occured " + ex.Message);
                    controller.SetCancelable(true);
                    break;
                }
            }
        }
#region Essentials
        bool TesterPresent()
        {
            tp20.SendMessage(new byte[] { 0x00, 0x00, this.txIdPrefix, this.txId, (byte)(0x10 + txSequence), 0x00, 0x01, 0x3E });
            incrementTxSequence();
            while (tp20.WaitACK())
            {
            }
            byte[] response = tp20.GetResponse(new byte[] { 0x7E });
            if (response != null)
            {
                if (response.Length > 7 && response[7] == 0x7E)
                {
                    return true;
                }
            }
            return false;
        }

        bool FakeID()
        {
            byte[] idRequests = new byte[] { 0x90, 0x92,0x94,0x9B,0x9C};
            foreach (byte idRequest in idRequests)
            {
                ID(idRequest);
            }
            return true;
        }

        void InitID(byte idRequest)
        {
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x1A, idRequest });
            incrementTxSequence();
            while (tp20.WaitACK())
            {
            }
        }

        void ID(byte idRequest)
        {
        }

        private void EndCommunication()
        {
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x01, 0x20 });
            incrementTxSequence();
            while (tp20.WaitACK())
            {
            }
            byte[] response = tp20.GetResponse(new byte[] { 0x60, 0x7F }); // Positive response
            if (response[7] == 0x60)
            {
                ID(0x9B);
                ID(0x9C);
                tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x01, 0x82 });
                incrementTxSequence();
                while (tp20.WaitACK())
                {
                }
                response = tp20.GetResponse(new byte[] { 0xC2, 0x7F });
                if (response[7] == 0xC2)
                {
                    tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0xA8 });
                    incrementTxSequence();
                }
            }
        }
#endregion
#region Encryption
        private byte[] XOREncrypt(byte[] input, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] result = new byte[input.Length];

            for (int i = 0; i < input.Length; i++)
            {
                result[i] = (byte)(input[i] ^ keyBytes[i % keyBytes.Length]);
            }

            return result;
        }

        private byte[] XORDecrypt(byte[] input, string key)
        {
            return XOREncrypt(input, key);
        }
        #endregion

        protected virtual bool LoadBlocks(string inputFilePath)
        {
            if (!ReadByteFromFile(inputFilePath)) return false;

            /*Block addresses are predefined and will not change*/
            LinkedList<int> blockStart = new LinkedList<int>();
            LinkedList<int> blockEnd = new LinkedList<int>();
            Debug.WriteLine("Using MED9.1 MEMORY SCHEME");
            blockStart.AddLast(0x20000);
            blockStart.AddLast(0xa0000);
            blockStart.AddLast(0x1f0000);
            blockStart.AddLast(0x080000); // 524288
            blockStart.AddLast(0x1c0000);
            blockEnd.AddLast(0x7FFFF);
            blockEnd.AddLast(0x1bffff);
            blockEnd.AddLast(0x1fffff);
            blockEnd.AddLast(0x09ffff);
            blockEnd.AddLast(0x1effff);

            this.blockStart = blockStart;
            this.blockEnd = blockEnd;
            for (int i = 0; i < blockStart.Count; i++)
            {
                var start = blockStart.ElementAt(i);
                var end = blockEnd.ElementAt(i);
                byte[] block = SelectBytesWithAddressRange(start, end);
                blocks.AddLast(block);
            }
            return true;
        }

        private bool StartSeed()
        {
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x27, 0x01 });
            incrementTxSequence();
            while (tp20.WaitACK())
            {
            }
            byte[] message = tp20.GetResponse(new byte[] { 0x67, 0x7F });
            if (message[7] == 0x67)
            {
                byte[] seedArray = new byte[4];
                seedArray[0] = message[9];
                seedArray[1] = message[10];
                seedArray[2] = message[11];
                message = tp20.GetNextResponse();
                for (int i = 0; i < message.Length; i++)
                {
                    Debug.Write($"0x{message[i]:X} ");
                }
                Debug.WriteLine("");
                seedArray[3] = message[5];
                if (seedArray[0] == 0 && seedArray[1] == 0 && seedArray[2] == 0)
                {
                    Debug.WriteLine("Seed already resolved");
                    return true;
                }
                Thread.Sleep(5);

                string seedString = "0x" + Convert.ToHexString(seedArray);
                uint seedSolution = ResolveSA2(seedString);
                byte[] seedSolved = BitConverter.GetBytes(seedSolution);

                tp20.SendMessage(new byte[]{ 0x00, 0x00, txIdPrefix, txId, (byte)(0x20+txSequence),0x00,0x06,0x27,0x02, 
                    seedSolved[3],seedSolved[2],seedSolved[1]});
                incrementTxSequence();
                tp20.SendMessage(new byte[]{ 0x00,0x00, txIdPrefix, txId, (byte)(0x10 + txSequence),
                    seedSolved[0]});
                incrementTxSequence();
                while (tp20.WaitACK())
                {
                }
                message = tp20.GetResponse(new byte[] { 0x67, 0x7F });
                if (message[7] == 0x67 && message[9] == 0x34)
                {
                    return true;
                }
            }
            return false;
        }

        #region Channel and Session Setup
        private bool ChannelSetup(SAE.J2534.Channel channel)
        {
            this.resetRxSequence();
            this.resetTxSequence();
            channel.ClearMsgFilters();
            channel.StartMsgFilter(new SAE.J2534.MessageFilter(SAE.J2534.UserFilterType.PASS, new byte[] { 0x00,0x00,2,1 }));
            channel.SendMessage(new byte[] { 0x00, 0x00, 0x2, 0x0, 0x1, 0xc0, 0x00, 0x10, 0x00, 0x03, 0x01 });
            byte[] message = null;
            try
            {
                message = channel.GetMessage().Messages[0].Data;
            }
            catch (Exception)
            {
                return false;
            }
            if (!(message[5] == 0xd0))
            {
                return false;
            }
            this.rxId = message[6];
            this.rxIdPrefix = message[7];
            this.txId = message[8];
            this.txIdPrefix = message[9];
            channel.ClearMsgFilters();
            channel.StartMsgFilter(new SAE.J2534.MessageFilter(SAE.J2534.UserFilterType.PASS, new byte[] { 0x00, 0x00, this.rxIdPrefix, this.rxId }));
            channel.SendMessage(new byte[] { 0x00, 0x00, this.txIdPrefix, this.txId, 0xa0, 0x0f, 0xc1, 0xff, speed_interval, 0xff });
            try
            {
                message = channel.GetMessage().Messages[0].Data;
            }
            catch (Exception)
            {
                return false;
            }
            if (!(message[4] == 0xa1))
            {
                return false;
            }
            return true;
        }

        private bool TransferBootloader(SAE.J2534.Channel channel)
        {
            var block = blocks.ElementAt(0);
            return TransferData(block);
        }
        #endregion



        private bool TransferData(byte[] data,bool noCompression = false)
        {
            BCB2000Compressor.compressionCompleted.Reset();
            Task<byte[]> compression = Task.Run(() => BCB2000Compressor.CompressEncrypt((uint)CHUNK_SIZE, data, KEY,noCompression));
            
            while (!BCB2000Compressor.compressionCompleted.IsSet)
            {
                tp20.ReceiveMessage();
            }
            byte[] compressed = compression.Result;

            byte[] payload = new byte[compressed.Length + 2];
            payload[0] = 0x1A;
            payload[1] = 0x01;
            Array.Copy(compressed, 0, payload, 2, compressed.Length);

            List<byte[]> compressedBlocks = SplitByteArray(payload, CHUNK_SIZE - 0x1);
            var total = compressedBlocks.Count;
            int progress = 0;
            controller.Maximum = total;
            foreach (byte[] chunk in compressedBlocks)
            {
                int size = chunk.Length;
                int len = (size + 1);
                byte packetSizeHigh = (byte)((len >> 8) & 0xFF);
                byte packetSizeLow = (byte)(len & 0xFF);
                if (transferMessage != "")
                {
                    controller.SetMessage(transferMessage + Environment.NewLine + Environment.NewLine + $"Battery voltage: {Math.Round(tp20.channel.MeasureBatteryVoltage() / 1000f, 1)} V");
                }
                controller.SetProgress(++progress);

                int i = 0;
                if (size <= 4)
                {
                    Debug.WriteLine("Small chunk");
                    tp20.SendMessage(new byte[] { 0x00, 0x00, this.txIdPrefix, this.txId, (byte)(0x10 + txSequence), packetSizeHigh, packetSizeLow, 0x36 }.Concat(chunk).ToArray());
                    incrementTxSequence();
                    while (tp20.WaitACK())
                    {
                    }
                    bool ok = false;
                    while (!ok)
                    {
                        byte[] response = tp20.GetResponse(new byte[] { 0x76, 0x7F });
                        if (response[7] == 0x76)
                        {
                            ok = true;
                        }
                        else if (response[7] == 0x7F)
                        {
                            return false;
                        }
                    }
                    break;
                }
                tp20.SendMessage(new byte[] { 0x00, 0x00, this.txIdPrefix, this.txId, (byte)(0x20 + txSequence), packetSizeHigh, packetSizeLow, 0x36, chunk[i++], chunk[i++], chunk[i++], chunk[i++] });
                incrementTxSequence();
                while (i < size)
                {
                    int remainingData = (size - i);
                    if (remainingData >= 8)
                    {
                        tp20.SendMessage(new byte[] { 0x00, 0x00, this.txIdPrefix, this.txId, (byte)(0x20 + txSequence), chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++] });
                        incrementTxSequence();
                        continue;
                    }
                    byte[] cmd = null;
                    switch (remainingData)
                    {
                        case 1:
                            cmd = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++] };
                            break;
                        case 2:
                            cmd = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++] };
                            break;
                        case 3:
                            cmd = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++], chunk[i++] };
                            break;
                        case 4:
                            cmd = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++], chunk[i++], chunk[i++] };
                            break;
                        case 5:
                            cmd = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++] };
                            break;
                        case 6:
                            cmd = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++] };
                            break;
                        case 7:
                            cmd = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++] };
                            break;
                    }
                    if (cmd == null)
                    {
                        return false;
                    }
                    tp20.SendMessage(cmd);
                    incrementTxSequence();
                    while (tp20.WaitACK())
                    {
                    }
                    bool ok = false;
                    while (!ok)
                    {
                        byte[] response = tp20.GetResponse(new byte[] { 0x76, 0x7F });
                        if (response[7] == 0x76)
                        {
                            ok = true;
                        }
                        else if (response[7] == 0x7F)
                        {
                            return false;
                        }
                    }

                }
            }
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x01, 0x37 });
            incrementTxSequence();
            while (tp20.WaitACK())
            {
            }
            byte[] checkResponse = tp20.GetResponse(new byte[] { 0x77, 0x7F });
            if (checkResponse[7] != 0x77)
            {
                return false;
            }
            controller.Maximum = 1.0;
            controller.SetProgress(0.0);
            return true;
        }

        private List<byte[]> SplitByteArray(byte[] byteArray, int chunkSize)
        {
            List<byte[]> chunks = new List<byte[]>();
            int i = 0;
            while (i < byteArray.Length)
            {
                int currentChunkSize = Math.Min(chunkSize, byteArray.Length - i);
                byte[] chunk = new byte[currentChunkSize];
                Array.Copy(byteArray, i, chunk, 0, currentChunkSize);
                chunks.Add(chunk);
                i += currentChunkSize;
            }
            return chunks;
        }

        public bool Checksum(int startAddress, int endAddress,byte crc1,byte crc2)
        {
            byte lowStartAdd = (byte)(startAddress & 0xFF);
            byte midStartAdd = (byte)((startAddress >> 8) & 0xFF);
            byte highStartAdd = (byte)((startAddress >> 16) & 0xFF);
            byte lowEndAdd = (byte)(endAddress & 0xFF);
            byte midEndAdd = (byte)((endAddress >> 8) & 0xFF);
            byte highEndAdd = (byte)((endAddress >> 16) & 0xFF);
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 
                (byte)(0x20 + txSequence), 0x00, 10, 0x31, 0xC5, 
                highStartAdd, midStartAdd, lowStartAdd});
            incrementTxSequence();
           tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 
                (byte)(0x10 + txSequence), highEndAdd, 
                midEndAdd, lowEndAdd,crc1,crc2});
            incrementTxSequence();
            while (tp20.WaitACK())
            {
            }
            byte[] response = tp20.GetResponse(new byte[] { 0x71, 0x7F });
            if (response[7] == 0x7F)
            {
                return false;
            }

            while (true)
            {
                do
                {
                    tp20.SendMessage(new byte[] { 0x00, 0x00, this.txIdPrefix, this.txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x33, 0xC5 });
                    incrementTxSequence();
                    while (tp20.WaitACK()) { }
                    response = tp20.GetResponse(new byte[] { 0x73, 0x7F });
                    if (response[7] == 0x7F && response[9] == 0x23)
                    {
                        continue;
                    }
                    else if (response[7] != 0x7F && response[9] == 0x00)
                    {
                        return true;
                    }
                    return false;

                } while (true);
            }
        }

        public bool RequestDownload(int startAddress, int endAddress)
        {
            byte lowStartAdd = (byte)(startAddress & 0xFF);
            byte midStartAdd = (byte)((startAddress >> 8) & 0xFF);
            byte highStartAdd = (byte)((startAddress >> 16) & 0xFF);
            int size = endAddress - startAddress + 1;
            byte lowSize = (byte)(size & 0xFF);
            byte midSize = (byte)((size >> 8) & 0xFF);
            byte highSize = (byte)((size >> 16) & 0xFF);
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 
                (byte)(0x20 + txSequence), 0x00, 0x08, 0x34, highStartAdd, 
                midStartAdd, lowStartAdd, 0x11 });
            incrementTxSequence();
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 
                (byte)(0x10 + txSequence), highSize, midSize, 
                lowSize });
            incrementTxSequence();
            while (tp20.WaitACK())
            {
            }
            byte[] message = tp20.GetResponse(new byte[] { 0x74, 0x7F });
            if (message[7] == 0x7F)
            {
                return false;
            }
            if(message.Length == 10)
            {
                CHUNK_SIZE = message[8] << 8 | message[9];
            }
            else
            {
                CHUNK_SIZE = message[8];
            }
            return true;
        }

        private bool EraseFlash(int startAddress, int endAddress,bool fakeErase = false)
        {
            byte lowStartAdd = (byte)(startAddress & 0xFF);
            byte midStartAdd = (byte)((startAddress >> 8) & 0xFF);
            byte highStartAdd = (byte)((startAddress >> 16) & 0xFF);
            bool paddEnd = false;
            if ((endAddress != 0) & paddEnd)
            {
                endAddress++;
                int chunkCount = endAddress / this.chunkSize + 1;
                endAddress = chunkCount * this.chunkSize;
            }
            byte lowEndAdd = (byte)(endAddress & 0xFF);
            byte midEndAdd = (byte)((endAddress >> 8) & 0xFF);
            byte highEndAdd = (byte)((endAddress >> 16) & 0xFF);
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 
                (byte)(0x20 + txSequence), 0x00, 14, 0x31, 0xC4, highStartAdd,
                midStartAdd, lowStartAdd });
            incrementTxSequence();
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 
                (byte)(0x20 + txSequence), highEndAdd, midEndAdd, lowEndAdd, 0x00, 0x01, 0x02, 0x03 });
            incrementTxSequence();
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 
                (byte)(0x10 + txSequence), 0x04, 0x05 });
            incrementTxSequence();
            while (tp20.WaitACK())
            {
            }
            bool waitFlashComplete = false;
            byte[] message;
            do
            {
                message = tp20.GetResponse(new byte[] { 0x71, 0x7F });
                if (message[7] == 0x7F)
                {
                    if (message[9] == 0x78)
                    {
                        waitFlashComplete = true;
                        continue;
                    }
                    else
                    {
                        return fakeErase;
                    }
                }
                break;
            }
            while (waitFlashComplete);
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 
                (byte)(0x10 + txSequence), 0x00, 0x02, 0x33, 0xC4 });
            incrementTxSequence();
            while (tp20.WaitACK())
            {
            }
            Debug.WriteLine("ACK received");
            bool erasing = true;
            while (erasing)
            {
                message = tp20.GetResponse(new byte[] { 0x73, 0x7F });
                if (message[7] == 0x73)
                {
                    erasing = false;
                }
                else if (message[9] != 0x23 && message[9] != 0x78)
                {
                    return false;
                }
                else
                {
                    tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 
                        (byte)(0x10 + txSequence), 0x00, 0x02, 0x33, 0xC4 });
                    incrementTxSequence();
                    while (tp20.WaitACK())
                    {
                    }
                }
            }
            return true;
        }

        private byte[] GetAndFilterResponse(SAE.J2534.Channel channel, 
            int expectedIndex, int expectedByte)
        {
            byte[] message = null;
            int receivedByteError = 0;
            int errorCount = 0;
            while (message == null)
            {
                if (errorCount > 10)
                {
                    message=null;
                    break;
                }
                try
                {
                    message = channel.GetMessage().Messages[0].Data;
                    if (expectedByte == 0x76 && message != null)
                    {
                        for (int i = 4; i < message.Length; i++)
                        {
                            if (message[4] == 0xA8)
                            {
                                controller.SetMessage("ECU ended connection. Please contact support for assistance.");
                                controller.SetCancelable(true);
                                return null;
                            }
                        }
                    }

                    if (message.Length > 7 && message[7] == 0x7F)
                    {
                    }
                    else if (message[4] == 0xa1)
                    {
                        channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0xa1, 0x0f, 0x8a, 0xff, 0x4a, 0xff });
                        if (expectedByte != 0xa1)
                            message = null;
                    }
                    else if (message[4] == 0xa3)
                    {
                        channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0xa1, 0x0f, 0xc1, 0xff, speed_interval, 0xff });
                        errorCount = 0;
                        message = null;
                        Thread.Sleep(1);
                        continue;
                    }
                    else if (message.Length <= expectedIndex || (message[expectedIndex] != expectedByte && (expectedByte & 0xf0) != 0xb0))
                    {
                        message = null;
                    }
                    if (message != null)
                    {
                        if ((message[4] & 0xf0) != 0xb0)
                        {
                            incrementRxSequence();
                        }
                        continue;
                    }
                    if (receivedByteError == 5)
                    {
                        message= null;
                        break;
                    }
                    ++receivedByteError;
                }
                catch (Exception)
                {
                    errorCount++;
                    continue;
                }
            }
            return message;
        }

        private SessionResponse StartDiagnosticSession(bool willDisconnect,byte sessionType)
        {
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x10, sessionType });
            incrementTxSequence();
            expectingA8 = true;
            while (tp20.WaitACK())
            {
            }
            bool sessionStarted = false;
            while (!sessionStarted)
            {
                byte[] message = tp20.GetResponse(new byte[] { 0x50, 0x7F, 0xA8 });
                if (message[7] == 0x50)
                {
                    sessionStarted = true;
                }
                else if (message[7] == 0x7F)
                {
                    if (message[9] == 0x33)
                    {
                        return SessionResponse.NEED_SECURITY_ACCESS;
                    }
                    else if (message[9] != 0x78)
                    {
                        return SessionResponse.REJECT;
                    }
                }
                else if (tp20.A8)
                {
                    break;
                }
            }
            if (willDisconnect)
            {
                while (!tp20.A8)
                {
                    tp20.WaitACK();
                    if (tp20.A8)
                    {
                        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0xA8 });
                        break;
                    }
                }
                expectingA8 = false;
                tp20.A8 = false;
            }
            return SessionResponse.POSITIVE;
        }


        private bool TestChannel(SAE.J2534.Channel channel)
        {
            channel.SendMessage(new byte[] { 0x00, 0x00, this.txIdPrefix, this.txId, 0xA3 });
            byte[] ret = channel.GetMessage().Messages[0].Data;
            return ret[4] == 0xA1;
        }

        protected bool ReadByteFromFile(string inputFilePath)
        {
            try
            {
                byteArray = File.ReadAllBytes(inputFilePath);
                byteArray = XORDecrypt(byteArray, "YOUR_FILE_KEY");
                File.Delete(inputFilePath);
                return true;
            }
            catch (Exception ex)
            {
                controller.SetMessage("An error has occured: " + ex.Message);
                return false;
            }
        }

        void Delay(int seconds)
        {
            double old = controller.Maximum;
            controller.Maximum = seconds;
            for (int i = 0; i < seconds; ++i)
            {
                controller.SetProgress(i);
                Thread.Sleep(1000);
            }
            controller.Maximum = old;
        }

        private void SelectContentWithAddressRange(int startAddress, int endAddress)
        {
            byte[] selectedBytes = SelectBytesWithAddressRange(startAddress, endAddress);
            hexContent = BitConverter.ToString(selectedBytes).Replace("-", "");
        }

        protected byte[] SelectBytesWithAddressRange(int startAddress, int endAddress)
        {
            int start = startAddress; // Starting index (inclusive)
            int count = endAddress - startAddress + 1; // Number of bytes to copy                                                       
            if (start >= 0 && start + count <= byteArray.Length)
            {
                byte[] result = new byte[count];
                Array.Copy(byteArray, start, result, 0, count);

                return result;
            }
            else
            {
                throw new Exception("Address range is not valid or exceeds the bounds of the array.");
            }
        }

        private uint ResolveSA2(string seedString)
        {
            // Convert hexadecimal string to uint
            uint seed = Convert.ToUInt32(seedString, 16);
            // Execute Seed/Key
            Sa2SeedKey sa2 = new Sa2SeedKey(this.sa2InstructionTape, seed);
            return sa2.Execute();
        }
        private void incrementTxSequence()
        {
            if (this.txSequence == 0x0F)
            {
                this.txSequence = 0;
            }
            else
            {
                ++this.txSequence;
            }
        }

        private void incrementRxSequence()
        {
            if (this.rxSequence == 0x0F)
            {
                this.rxSequence = 0;
            }
            else
            {
                ++this.rxSequence;
            }
        }
        private void resetTxSequence()
        {
            this.txSequence = 0;
        }
        private void resetRxSequence()
        {
            this.rxSequence = 0;
        }
    }
}
