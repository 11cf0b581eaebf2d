/*
 * Drives a full reflash of an ECU over a J2534 pass-thru adapter using TP20 channel framing.
 * FlashFile loads and XOR-decodes the input file, then LoadBlocks cuts it into a list of address
 * ranges chosen by file size or header. For each range, RequestDownload, EraseFlash, TransferData
 * and Checksum run in that order, and a matching checksum beforehand lets a block be skipped.
 * Every request frame carries txIdPrefix, txId and a 4-bit txSequence that the increment and reset
 * helpers keep in step with the ECU. Ignition cycles, security access and channel re-setup are
 * handled inline, with progress reported through one shared dialog controller.
 */
using BCB2000Decompressor;
using TelveLia.Properties;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.XPath;

namespace TelveLia;

public class ME711TP2 : Flasher
{
    /// <summary>
    /// Whole decoded contents of the input file, filled by ReadByteFromFile; every block and the
    /// header are sliced from it by file offset.
    /// </summary>
    private byte[] byteArray;
    private string hexContent;
    private byte[] sa2InstructionTape;
    private TP20 tp20;
    /// <summary>
    /// Holds the seed-key instruction tape passed to FlashFile, which ResolveSA2 executes to turn
    /// an ECU seed into a key.
    /// </summary>
    private byte[] bootLoaderBlockPatched;
    /// <summary>
    /// 4-bit frame counters that are added to the 0x10 or 0x20 opcode of each frame; they wrap from
    /// 0xF back to 0 and are reset after every channel setup.
    /// </summary>
    private byte rxSequence = 0;
    private byte txSequence = 0;
    /// <summary>
    /// Only read inside the rounding branch of EraseFlash.
    /// </summary>
    int chunkSize = 255;
    /// <summary>
    /// Key string handed to the compressor in TransferData.
    /// </summary>
    private const string KEY = "GEHEIM";

    /// <summary>
    /// Parallel lists: entry n of blocks holds the bytes for the file range from entry n of
    /// blockStart to entry n of blockEnd, both inclusive, so all three must keep the same order and
    /// count.
    /// </summary>
    private LinkedList<byte[]> blocks = new LinkedList<byte[]>();
    private LinkedList<int> blockStart = new LinkedList<int> ();
    private LinkedList<int> blockEnd = new LinkedList<int>();
    /// <summary>
    /// Largest transfer request the ECU accepts; starts at 0x0FFF and is replaced by the value in
    /// each RequestDownload reply before TransferData splits the payload.
    /// </summary>
    int CHUNK_SIZE = 0x0FFF;

    // Precomputed CRC32 lookup table
    private readonly uint[] Crc32Table = new uint[256];

    MahApps.Metro.Controls.Dialogs.ProgressDialogController controller = null;

    MahApps.Metro.Controls.MetroWindow window = null;

    /// <summary>
    /// Timing byte sent during channel setup; defaults to 5 and is replaced by data.flashingSpeed
    /// when that is non-zero, and TP20 receives this value minus 5.
    /// </summary>
    private byte speed_interval = 5;
    /// <summary>
    /// Block status text that TransferData reuses so it can append the live battery voltage under
    /// it.
    /// </summary>
    private string transferMessage = "";
    
    public ME711TP2(MahApps.Metro.Controls.MetroWindow window)
    {
        this.window = window;

        // Initialize the CRC32 table
        for (uint i = 0; i < 256; i++)
        {
            // Builds the reflected CRC-32 table for polynomial 0xEDB88320: each entry is its index
            // shifted right eight times, XORing the polynomial whenever the dropped bit was 1.
            uint crc = i;
            for (int j = 0; j < 8; j++)
            {
                crc = (crc >> 1) ^ (((crc & 1) != 0) ? 0xEDB88320 : 0);
            }
            Crc32Table[i] = crc;
        }
    }

    /// <summary>
    /// Outcome of a session request: REJECT for any negative code other than pending or security
    /// denial, NEED_SECURITY_ACCESS for code 0x33, and POSITIVE otherwise.
    /// </summary>
    enum SessionResponse
    {
        REJECT,
        POSITIVE,
        NEED_SECURITY_ACCESS,
    }


    /// <summary>
    /// Opens a progress dialog on the UI thread titled with the selected tune; the window must be a
    /// TunesBrowser or the cast throws, and controller is only assigned once the dialog has opened.
    /// </summary>
    private async void SetupController(string msg)
    {

        var settings = new MahApps.Metro.Controls.Dialogs.MetroDialogSettings
        {
            NegativeButtonText = "OK",
            DialogResultOnCancel = MahApps.Metro.Controls.Dialogs.MessageDialogResult.Canceled
        };

        TunesBrowser tb = (TunesBrowser)window;

        await window.Dispatcher.Invoke(async () =>
        {
            controller = await MahApps.Metro.Controls.Dialogs.DialogManager.ShowProgressAsync(window, "Flashing " + tb.selectedTune.Name, msg, false, settings);
        });

    }


    /// <summary>
    /// Computes a standard CRC-32 over the whole block (start 0xFFFFFFFF, final XOR 0xFFFFFFFF) but
    /// returns only its low 16 bits, high byte first, which is the form the checksum routine
    /// request takes.
    /// </summary>
    public byte[] CalculateCRC32(byte[] bytes)
    {
        uint crc = 0xFFFFFFFF;

        foreach (byte b in bytes)
        {
            crc = (crc >> 8) ^ Crc32Table[(crc & 0xFF) ^ b];
        }

        crc = crc ^ 0xFFFFFFFF;

        // Example: a CRC of 0x1234ABCD yields { 0xAB, 0xCD }.
        byte[] returnData = new byte[2];

        returnData[0] = (byte)(crc >> 8);
        returnData[1] = (byte)(crc);

        return returnData;
    }




    /// <summary>
    /// Runs the whole flash sequence: load blocks, find the J2534 driver, open a TP20 channel,
    /// enter session 0x85 (with security access if the ECU asks), wait for the ECU to drop the
    /// channel, reconnect, unlock again, then erase, write and verify each block. Any failure sets
    /// a message, makes the dialog cancelable and returns; uncaught exceptions end in the outer
    /// catch.
    /// </summary>
    public override async void FlashFile(string inputFilePath, byte[] sa2InstructionTape, LinkedList<int> blockStart, LinkedList<int> blockEnd, MahApps.Metro.Controls.Dialogs.ProgressDialogController controller, Data data, bool recovery)
    {
        this.data = data;

        // Zero means no speed was chosen, so the current speed_interval stays in place.
        if (data.flashingSpeed != 0)
        {
            speed_interval = data.flashingSpeed;
        }

        // Restart point after an ignition cycle. Blocks already loaded on this instance are kept,
        // so the file is not read again.
        top:

        this.sa2InstructionTape = sa2InstructionTape;

        this.controller = controller;

        controller.SetProgress(0);

        try
        {
        // Load blocks
        if (blocks.Count == 0)
        {
            // LoadBlocks also deletes the input file, so it is only read while blocks is empty.
            if (LoadBlocks(inputFilePath) == false)
            {
                controller.SetMessage("Unsupported bootloader, please contact support.");
                controller.SetCancelable(true);

                return;
            }
        }
            string DllFileName = "";

            // Find the driver Dll
            foreach (var api in SAE.J2534.APIFactory.GetAPIinfo())
            {
                // Takes the first installed J2534 API whose lowercased name contains Data.driver;
                // an empty DllFileName below means none matched.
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
                return;
            }

            // The block count identifies the file kind from LoadBlocks: 3 means the
            // bootloader-only patch, 6 means patch plus tune, and any other count is a normal tune
            // flash, which clears patchingProcessStarted.
            if (blocks.Count == 3)
            {
                await window.Dispatcher.Invoke(async () =>
                {
                    await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, "INFO", "This is the first part of the patching process which is required for 2007-2008. After the patch has been flashed, you can flash the tune.", MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                });
                data.patchingProcessStarted = true;
            }
            else if (blocks.Count == 6)
            {
                await window.Dispatcher.Invoke(async () =>
                {
                    await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, "INFO", "This is a complete flash that include a patch to support our tuning in 2007-2008 ECUs. This initial flash will take more time than a normal flash. Please make sure to use a charger.", MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                });
            }
            else
            {
                data.patchingProcessStarted = false;
            }

            // Retry point after a failed security check. Jumping here leaves the using block, so
            // the old TP20 is disposed before a new one is built.
            redo:

            using (tp20 = new TP20(DllFileName, this, speed_interval - 5))
            {
                // ECU setup 2
                controller.SetMessage("Staring channel setup for reprogramming.");

                controller.Maximum = 1;

                // Opening the channel resets both sequence counters, because the ECU starts
                // counting again on a fresh channel.
                if (tp20.ChannelSetup() == false)
                {
                    controller.SetMessage("Negative response from ECU for communication setup. Contact support.");
                    controller.SetCancelable(true);
                    return;
                }
                resetTxSequence();
                resetRxSequence();
                controller.SetProgress(1);

                controller.SetMessage("Positive response for channel setup.");

                controller.SetMessage("Starting diagnostic session for reprogramming.");

                controller.SetProgress(0);

                SessionResponse sessionStatus;
                // Repeats the session request after each successful unlock, because a
                // security-denied reply only means access is needed before the same session is
                // asked for again.
                do
                {
                    try
                    {
                        sessionStatus = StartDiagnosticSession(false, 0x85);
                    }
                    catch(Exception ex)
                    {
                        controller.SetMessage("An error has occured : " + ex.Message + ". Please try again, if the error persists contact support for assistance.");
                        controller.SetCancelable(true);
                        return;
                    }

                    // On the first rejection, the user is asked to cycle the ignition and the
                    // whole sequence restarts with recovery set, so a second rejection ends the
                    // flash instead of looping.
                    if (recovery == false && sessionStatus == SessionResponse.REJECT)
                    {
                        await window.Dispatcher.Invoke(async () =>
                        {
                            await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, "Action required", "Negative response from ECU for programming session 0x89. Please turn OFF the ignition. Then click OK.", MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                        });
                        await window.Dispatcher.Invoke(async () =>
                        {
                            await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, "Action required", "Please turn ON the ignition. Then click OK.", MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                        });
                        controller.SetMessage("Please wait 5 seconds.");
                        Delay(5);
                        recovery = true;
                        goto top;
                    }
                    if (sessionStatus == SessionResponse.REJECT)
                    {
                        controller.SetMessage("Negative response from ECU for programming session. Contact support.");
                        controller.SetCancelable(true);
                        return;
                    }
                    if (sessionStatus == SessionResponse.NEED_SECURITY_ACCESS)
                    {
                        controller.SetProgress(0);
                        controller.SetMessage("Passing security checks...");
                        // On failure the user cycles the ignition and a new channel is opened from
                        // redo, because the ECU will not accept another key attempt on this
                        // channel.
                        if (StartSeed())
                        {
                            controller.SetProgress(1);
                            controller.SetMessage("Passing security check completed. Switching to diagnostic session 0x85.");
                        }
                        else
                        {
                            await window.Dispatcher.Invoke(async () =>
                            {
                                await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, "Action required", "Passing security check failed (0x03). Please turn OFF the ignition. Then click OK.", MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                            });
                            controller.SetMessage("Please wait 5s.");
                            Delay(5);
                            await window.Dispatcher.Invoke(async () =>
                            {
                                await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, "Action required", "Please turn ON the ignition. Then click OK.", MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                            });
                            goto redo;
                        }
                    }
                } while (sessionStatus == SessionResponse.NEED_SECURITY_ACCESS);

                controller.SetProgress(1);

                controller.SetMessage("Diagnostic session started. Preparing programming session.");

                // A8
                expectingA8 = true;
                // After switching session the ECU closes the channel with an A8 frame;
                // ReceiveMessage is pumped until TP20 reports it, then the flag is cleared so the
                // next wait starts fresh.
                while (!tp20.A8)
                    tp20.ReceiveMessage();
                expectingA8 = false;
                tp20.A8 = false;

                // Waits six seconds before opening the new channel for programming.
                Delay(6);

                controller.SetProgress(0);

                if (tp20.ChannelSetup() == false)
                {
                    controller.SetMessage("Negative response from ECU for communication setup. Contact support.");
                    controller.SetCancelable(true);
                    return;
                }

                resetTxSequence();
                resetRxSequence();

                controller.SetProgress(1);

                controller.SetMessage("ME7.1.1 Programming session READY.");


                try
                {
                    // The new programming channel needs its own unlock even if the first one
                    // succeeded.
                    if (StartSeed() == false)
                    {
                         controller.SetMessage("SEED error. Contact support.");
                        controller.SetCancelable(true);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    controller.SetMessage("An error has occured : " + ex.Message + ". Please try again, if the error persists contact support for assistance.");
                    controller.SetCancelable(true);
                    return;
                }

                // Block addresses default to file offset plus 0x800000, for example file range
                // 0x010000–0x01FFFF goes to 0x810000–0x81FFFF; patch files use their file offsets
                // directly instead.
                for (int blockID = 0; blockID < blocks.Count; ++blockID)
                {
                    controller.SetProgress(0);

                    transferMessage = $"Writing block {blockID + 1}/{blocks.Count}... This could take a few minutes.";

                    controller.SetMessage(transferMessage);

                    int startAdd = this.blockStart.ElementAt(blockID) + 0x800000;
                    int endAdd = this.blockEnd.ElementAt(blockID) + 0x800000;

                    if (blocks.Count == 3)
                    {
                        startAdd = this.blockStart.ElementAt(blockID);
                        endAdd = this.blockEnd.ElementAt(blockID);
                    }
                    else if (blocks.Count == 6)
                    {
                        // Entry 5 of a six-block file is the one-byte range 0–0 and is never
                        // written.
                        if (blockID == 5)
                        {
                            continue;
                        }
                        else
                        {
                            // Entries 0–2 are written at their file offsets, as in the three-block
                            // patch file.
                            if (blockID < 3)
                                {
                                // normal writing
                                startAdd = this.blockStart.ElementAt(blockID);
                                endAdd = this.blockEnd.ElementAt(blockID);
                            }
                            else if (blockID == 3)
                            {
                                // ECU 1 patching
                                startAdd = 0x800000;
                                // Entry 3 spans file 0x0D0000–0x1AFFFF, which is 0xE0000 bytes,
                                // the same length as 0x800000–0x8DFFFF.
                                endAdd = 0x8DFFFF;
                                
                            }
                            else if (blockID == 4)
                            {
                            // ECU 2 patching
                                startAdd = 0x8E0000;
                                // Entry 4 spans file 0x1B0000–0x1CFFFF, 0x20000 bytes, matching
                                // 0x8E0000–0x8FFFFF.
                                endAdd = 0x8FFFFF;
                            }
                        }
                    }

                    // Smart Writing
                    byte[] crc32bChecksum = CalculateCRC32(blocks.ElementAt(blockID));
                    // With smart writing, the ECU is asked to checksum the target range first, and
                    // a match skips erase and write for that block; the same CRC bytes verify the
                    // block after writing.
                    if (data.smartWriting && Checksum(startAdd, endAdd, crc32bChecksum[0], crc32bChecksum[1]))
                    {
                        continue;
                    }

                    // The download request must precede the erase and transfer, and its reply also
                    // sets CHUNK_SIZE used by TransferData.
                    if (RequestDownload(startAdd, endAdd) == false)
                    {
                        controller.SetMessage($"RequestDownload failed for block {blockID + 1}/{blocks.Count}. Please contact support.");
                        controller.SetCancelable(true);
                        return;
                    }

                    controller.SetProgress(0);
                    controller.SetMessage($"Erasing sector {blockID + 1} from flash memory. This can takes a few seconds.");

                    if (EraseFlash(startAdd, endAdd, false) == false)
                    {
                        controller.SetMessage($"Block {blockID + 1} failed to erase. Please contact support");
                        controller.SetCancelable(true);
                        return;
                    }

                    controller.SetProgress(0);

                    controller.SetMessage($"Writing block {blockID + 1} / {blocks.Count} into flash memory...");

                    if (TransferData(blocks.ElementAt(blockID)) == false)
                    {
                        controller.SetMessage($"Transfer data failed for block {blockID + 1}. Please contact support.");
                        controller.SetCancelable(true);
                        return;
                    }

                    // Short pause between the end of the transfer and the verification checksum.
                    System.Threading.Thread.Sleep(10);

                    // Checksum

                    if (Checksum(startAdd, endAdd, crc32bChecksum[0], crc32bChecksum[1]) == false)
                    {
                        controller.SetMessage($"Error in writing for block {blockID + 1} : checksum mismatch. Please contact support.");
                        controller.SetCancelable(true);
                        return;
                    }

                    controller.SetProgress(1);

                    controller.SetMessage($"Block {blockID + 1} successfully writted !");

                    System.Threading.Thread.Sleep(10);

                }

                // Closes the programming session before the final ignition cycle while the TP20
                // channel is still open.
                EndCommunication();
            }

            // The user is asked to turn the ignition off and on again, with a five-second
            // countdown between the two prompts.
            await window.Dispatcher.Invoke(async () =>
            {
                await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, "Action required", "Please turn ignition OFF. Then click OK.", MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
            });

            controller.SetMessage("Please wait 5 seconds.");

            Delay(5);

            await window.Dispatcher.Invoke(async () =>
            {
                await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, "Action required", "Please turn ignition ON. Then click OK.", MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
            });

            // patchingProcessStarted was set only for the three-block patch file, so the final
            // message tells the user whether a tune still has to be flashed.
            if (data.patchingProcessStarted == true)
            {
                controller.SetMessage("The ECU has been patched successfuly! You can now flash the tune");
            }
            else
            {
                controller.SetMessage("The tune has been successfuly flashed!");
            }

            data.CompleteFlash();

            controller.SetCancelable(true);
        }
        catch (Exception ex)
        {
            controller.SetMessage("An error has occured " + ex.Message);
            controller.SetCancelable(true);
        }
    }


    /// <summary>
    /// Sends the single-byte 0x3E request and reports true only when the reply's service byte at
    /// index 7 is 0x7E.
    /// </summary>
    private bool TesterPresent()
    {
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x01, 0x3E });
        incrementTxSequence();
        while (tp20.WaitACK()) ;

        byte[] response = tp20.GetResponse(new byte[] { 0x7e });

        if (response != null)
        {
            if (response.Length > 7)
            {
                if (response[7] == 0x7e)
                {
                    return true;
                }
            }
        }

        return false;
    }


    /// <summary>
    /// Calls ID for each of the five request bytes in order and returns true whatever happens.
    /// </summary>
    private bool FakeID()
    {
        byte[] idRequests = { 0x90, 0x92, 0x94, 0x9B, 0x9C };
        foreach (var idRequest in idRequests)
        {
            ID(idRequest);
        }
        return true;
    }

    private void ID(byte idRequest)
    {
    }

    /// <summary>
    /// Sends request 0x20; on the positive reply 0x60 it calls ID twice, sends 0x82, and after the
    /// 0xC2 reply sends a bare 0xA8 frame that expects no ACK.
    /// </summary>
    private void EndCommunication()
    {
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x01, 0x20 });
        incrementTxSequence();
        while (tp20.WaitACK()) ;

        // Index 7 of a reply is its service byte: 4 header bytes, the opcode, then 2 length bytes.
        byte[] response = tp20.GetResponse(new byte[] { 0x60, 0x7f });
        if (response[7] == 0x60)
        {
            ID(0x9B);
            ID(0x9C);

            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x01, 0x82 });
            incrementTxSequence();
            while (tp20.WaitACK()) ;

            response = tp20.GetResponse(new byte[] { 0xc2, 0x7f });
            if (response[7] == 0xc2)
            {
                // No answer
                tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0xa8 });
                incrementTxSequence();
            }


        }
    }


    /// <summary>
    /// XORs each input byte with the UTF-8 key bytes, cycling the key; with a 3-byte key, input
    /// index 4 uses key byte 1. The output has the same length as the input.
    /// </summary>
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


    /// <summary>
    /// Applying the same XOR twice returns the original bytes, so decoding simply calls XOREncrypt.
    /// </summary>
    private byte[] XORDecrypt(byte[] input, string key)
    {
        // The encryption and decryption functions are the same for XOR ciphers
        return XOREncrypt(input, key);
    }

    /// <summary>
    /// Reads and decodes the file, then picks inclusive ranges by file size or header: 0x1D0000
    /// bytes gives six ranges, 0x0D0000 gives three, a 0x5C 0x5C header gives five or sixteen
    /// depending on smartWriting, and anything else gives sixteen 64 KB ranges, or fifteen when
    /// fullWrite is off. Blocks are appended, not replaced.
    /// </summary>
    private bool LoadBlocks(string inputFilePath)
    {
        if (ReadByteFromFile(inputFilePath) == false)
            return false;

        // Reads the first three bytes, offsets 0 through 2, though only two are compared below.
        byte[] header = SelectBytesWithAddressRange(0, 0x00002);
        LinkedList<int> blockStart = new LinkedList<int>();
        LinkedList<int> blockEnd = new LinkedList<int>();


        // Full flashed file
        if (byteArray.Length == 0x1D0000)
        {
            // The sixth range 0–0 only fills the slot; FlashFile skips entry 5 of a six-block
            // file.
            blockStart.AddLast(0x000000);
            blockStart.AddLast(0x018000);
            blockStart.AddLast(0x020000);
            blockStart.AddLast(0x0D0000);
            blockStart.AddLast(0x1B0000);
            blockStart.AddLast(0x000000);

            blockEnd.AddLast(0x5FFF);
            blockEnd.AddLast(0x01FFFF);
            blockEnd.AddLast(0x0CFFFF);
            blockEnd.AddLast(0x1AFFFF);
            blockEnd.AddLast(0x1CFFFF);
            blockEnd.AddLast(0x000000);
        }
        // ECU Bootloader only
        else if (byteArray.Length == 0x0D0000)
        {
            // The same first three ranges as the full file, used alone for the patch-only flash.
            blockStart.AddLast(0x000000);
            blockStart.AddLast(0x018000);
            blockStart.AddLast(0x020000);

            blockEnd.AddLast(0x5FFF);
            blockEnd.AddLast(0x01FFFF);
            blockEnd.AddLast(0x0CFFFF);
        }

        else if (header[0] == 0x5C && header[1] == 0x5C)
        {
            // Without smart writing the larger ranges cut the number of erase and write cycles;
            // with it, 64 KB pieces let unchanged parts be skipped by checksum.
            if (data.smartWriting == false)
            {
                blockStart.AddLast(0x000000);
                blockStart.AddLast(0x010000);
                blockStart.AddLast(0x020000);
                blockStart.AddLast(0x0D0000);
                blockStart.AddLast(0x0E0000);

                blockEnd.AddLast(0xFFFF);
                blockEnd.AddLast(0x01FFFF);
                blockEnd.AddLast(0x0CFFFF);
                blockEnd.AddLast(0x0DFFFF);
                blockEnd.AddLast(0x0FFFFF);
            }
            else
            {
                // Sixteen consecutive 64 KB ranges covering 0x000000–0x0FFFFF.
                blockStart.AddLast(0x000000);
                blockStart.AddLast(0x010000);
                blockStart.AddLast(0x020000);
                blockStart.AddLast(0x030000);
                blockStart.AddLast(0x040000);
                blockStart.AddLast(0x050000);
                blockStart.AddLast(0x060000);
                blockStart.AddLast(0x070000);
                blockStart.AddLast(0x080000);
                blockStart.AddLast(0x090000);
                blockStart.AddLast(0x0A0000);
                blockStart.AddLast(0x0B0000);
                blockStart.AddLast(0x0C0000);
                blockStart.AddLast(0x0D0000);
                blockStart.AddLast(0x0E0000);
                blockStart.AddLast(0x0F0000);


                blockEnd.AddLast(0xFFFF);
                blockEnd.AddLast(0x01FFFF);
                blockEnd.AddLast(0x02FFFF);
                blockEnd.AddLast(0x03FFFF);
                blockEnd.AddLast(0x04FFFF);
                blockEnd.AddLast(0x05FFFF);
                blockEnd.AddLast(0x06FFFF);
                blockEnd.AddLast(0x07FFFF);
                blockEnd.AddLast(0x08FFFF);
                blockEnd.AddLast(0x09FFFF);
                blockEnd.AddLast(0x0AFFFF);
                blockEnd.AddLast(0x0BFFFF);
                blockEnd.AddLast(0x0CFFFF);
                blockEnd.AddLast(0x0DFFFF);
                blockEnd.AddLast(0x0EFFFF);
                blockEnd.AddLast(0x0FFFFF);

            }
        }
        else
        {
            // Without fullWrite the first 64 KB is left out of both lists, so start and end
            // entries stay paired.
            if (data.fullWrite)
                blockStart.AddLast(0x000000);

            blockStart.AddLast(0x010000);
            blockStart.AddLast(0x020000);
            blockStart.AddLast(0x030000);
            blockStart.AddLast(0x040000);
            blockStart.AddLast(0x050000);
            blockStart.AddLast(0x060000);
            blockStart.AddLast(0x070000);
            blockStart.AddLast(0x080000);
            blockStart.AddLast(0x090000);
            blockStart.AddLast(0x0A0000);
            blockStart.AddLast(0x0B0000);
            blockStart.AddLast(0x0C0000);
            blockStart.AddLast(0x0D0000);
            blockStart.AddLast(0x0E0000);
            blockStart.AddLast(0x0F0000);
            
            if (data.fullWrite)
                blockEnd.AddLast(0xFFFF);
            
            blockEnd.AddLast(0x01FFFF);
            blockEnd.AddLast(0x02FFFF);
            blockEnd.AddLast(0x03FFFF);
            blockEnd.AddLast(0x04FFFF);
            blockEnd.AddLast(0x05FFFF);
            blockEnd.AddLast(0x06FFFF);
            blockEnd.AddLast(0x07FFFF);
            blockEnd.AddLast(0x08FFFF);
            blockEnd.AddLast(0x09FFFF);
            blockEnd.AddLast(0x0AFFFF);
            blockEnd.AddLast(0x0BFFFF);
            blockEnd.AddLast(0x0CFFFF);
            blockEnd.AddLast(0x0DFFFF);
            blockEnd.AddLast(0x0EFFFF);
            blockEnd.AddLast(0x0FFFFF);
        }

        // The lists are assigned to the fields before slicing so FlashFile later reads the same
        // ranges that were cut here.
        this.blockStart = blockStart;
        this.blockEnd = blockEnd;

        // SelectBytesWithAddressRange throws when a range runs past the file, and that exception
        // reaches the caller of LoadBlocks.
        for (int i = 0; i < blockStart.Count; i++)
        {
            int start = blockStart.ElementAt(i);
            int end = blockEnd.ElementAt(i);

            byte[] block = SelectBytesWithAddressRange(start, end);
            blocks.AddLast(block);
        }

        return true;
    }


    /// <summary>
    /// Opens a TP20 channel directly on a J2534 channel: a setup request on the ID given by bytes
    /// 0x02,0x00 with replies filtered to 0x02,0x01, then the rx and tx IDs are taken from the
    /// reply, and the timing request must be answered with 0xA1.
    /// </summary>
    private bool ChannelSetup(SAE.J2534.Channel channel)
    {
        // Reset Tx and Rx values
        resetRxSequence();
        resetTxSequence();

        // Start communication with diagnostic tool
        channel.ClearMsgFilters();
        // Only frames with the setup-reply ID pass the filter, so the first GetMessage returns the
        // ECU's answer.
        channel.StartMsgFilter(new SAE.J2534.MessageFilter(SAE.J2534.UserFilterType.PASS, new byte[] { 0x00, 0x00, 0x02, 0x01 }));
        channel.SendMessage(new byte[] { 0x00, 0x00, 0x02, 0x00, 0x01, 0xC0, 0x00, 0x10, 0x00, 0x03, 0x01 });

        byte[] data = null;
        try
        {
            data = channel.GetMessage().Messages[0].Data;
        }
        catch (Exception)
        {
            return false;
        }

        // 0xD0 at index 5 marks a positive setup reply; anything else aborts.
        if (data[5] != 0xD0)
        {
            return false;
        }

        // Update Rx and Tx parameters
        rxId = data[6];
        // Bytes 6–9 of the setup reply carry the IDs to use from now on, and the filter is then
        // narrowed to the ECU's receive ID.
        rxIdPrefix = data[7];

        txId = data[8];
        txIdPrefix = data[9];

        // Positive response
        channel.ClearMsgFilters();
        channel.StartMsgFilter(new SAE.J2534.MessageFilter(SAE.J2534.UserFilterType.PASS, new byte[] { 0x00, 0x00, rxIdPrefix, rxId }));

        // 0xA0 for diagnostics comm
        channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0xA0, 0x0F, 0xC1, 0xFF, speed_interval, 0xFF });

        try
        {
            data = channel.GetMessage().Messages[0].Data;
        }
        catch (Exception)
        {
            return false;
        }

        // The timing reply must begin with opcode 0xA1 at index 4.
        if (data[4] != 0xA1)
        {
            return false;
        }

        return true;


    }

    /// <summary>
    /// Writes entry 0 of blocks through TransferData; the channel argument is not used.
    /// </summary>
    private bool TransferBootloader(SAE.J2534.Channel channel)
    {
        byte[] bootloader = blocks.ElementAt(0);

        return TransferData(bootloader);
    }
    /// <summary>
    /// Compresses the block, prefixes two bytes, splits it into requests of at most CHUNK_SIZE,
    /// sends each as a 0x36 request over several frames, and ends with 0x37. Returns false on any
    /// negative reply other than pending 0x78.
    /// </summary>
    private bool TransferData(byte[] data)
    {
        // Compress data in another thread because its CPU intensive.
        BCB2000Compressor.compressionCompleted.Reset();

        // Compression runs on a worker task while this thread keeps calling ReceiveMessage, so
        // incoming channel traffic is still read until the compressor sets its completion event.
        var compression = Task.Run(() => { return BCB2000Compressor.CompressEncrypt((uint)CHUNK_SIZE, data, KEY, false); });

        while (!BCB2000Compressor.compressionCompleted.IsSet)
        {
            tp20.ReceiveMessage();
        }

        byte[] compressed = compression.Result;

        // Payload layout: 0x1A, 0x01, then the compressed bytes.
        byte[] payload = new byte[compressed.Length + 2];
        payload[0] = 0x1A;
        payload[1] = 0x01;

        Array.Copy(compressed, 0, payload, 2, compressed.Length);

        // Each piece is one byte short of CHUNK_SIZE, leaving room for the 0x36 service byte
        // counted in the request length.
        List<byte[]> chunks = SplitByteArray(payload, CHUNK_SIZE - 1);

        int total = chunks.Count;
        int count = 0;

        controller.Maximum = total;

        foreach (byte[] chunk in chunks)
        {
            int dataCount = chunk.Length;
            // The length field counts the 0x36 byte as well: a 4094-byte piece gives 4095, sent as
            // 0x0F, 0xFF.
            int realDataCount = dataCount + 1;

            byte packetSizeHigh = (byte)((realDataCount >> 8) & 0xFF);
            byte packetSizeLow = (byte)(realDataCount & 0xFF);
            
            if (transferMessage != "")
            {
                // MeasureBatteryVoltage is read as millivolts: 12600 is shown as 12.6 V.
                controller.SetMessage(transferMessage + Environment.NewLine + Environment.NewLine + $"Battery voltage: {Math.Round(tp20.channel.MeasureBatteryVoltage() / 1000F, 1)} V");

            }


            controller.SetProgress(++count);

            // The first frame carries 0x36 and up to four data bytes, but always leaves at least
            // one byte for the closing frame so the switch below has a case to send.
            int i = Math.Min(4, dataCount - 1);

            //first
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x20 + txSequence), packetSizeHigh, packetSizeLow, 0x36 }.Concat(chunk.Take(i)).ToArray());
            incrementTxSequence();

            var stopwatch = Stopwatch.StartNew();

            // Worked case for a 20-byte piece: 4 bytes in the first frame, 7 in a middle frame
            // (i=11), 7 more (i=18), then the last 2 in the closing frame.
            while (i < dataCount)
            {
                int remainingData = dataCount - i;

                // Middle frames use opcode 0x20 plus sequence, meaning more frames follow and no
                // ACK is awaited; they carry 7 bytes each.
                if (remainingData >= 8)
                {
                    tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x20 + txSequence), chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++] });
                    incrementTxSequence();
                }
                else
                {
                    byte[] lastMessage = null;

                    // The closing frame uses opcode 0x10 plus sequence, so the ECU acknowledges
                    // it, and carries the 1–7 bytes still left.
                    switch (remainingData)
                    {
                        case 1:
                            lastMessage = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++] };
                            break;
                        case 2:
                            lastMessage = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++] };
                            break;
                        case 3:
                            lastMessage = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++], chunk[i++] };
                            break;
                        case 4:
                            lastMessage = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++], chunk[i++], chunk[i++] };
                            break;
                        case 5:
                            lastMessage = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++] };
                            break;
                        case 6:
                            lastMessage = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++] };
                            break;
                        case 7:
                            lastMessage = new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++], chunk[i++] };
                            break;
                    }

                    if (lastMessage != null)
                    {
                        tp20.SendMessage(lastMessage);
                        incrementTxSequence();

                        while (tp20.WaitACK()) ;

                        bool tryReceived = false;

                        // Waits for the transfer reply 0x76; a negative reply with code 0x78 means
                        // the ECU is still busy, so it keeps waiting.
                        while (!tryReceived)
                        {
                            byte[] response = tp20.GetResponse(new byte[] { 0x76, 0x7f });

                            if (response[7] == 0x76)
                            {
                                tryReceived = true;
                            }
                            else if (response[7] == 0x7f)
                            {
                                if (response[9] != 0x78)
                                {
                                    return false;
                                }
                            }
                        }

                        // The closing frame ends this piece, so the inner loop is left and the
                        // next piece starts.
                        break;
                    }
                    else
                    {
                        return false;
                    }

                }

            }

        }

        // Sends request 0x37 once every piece has been accepted, then waits for 0x77, treating
        // code 0x78 as pending.
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x01, 0x37 });
        incrementTxSequence();

        while (tp20.WaitACK()) ;

        while (true)
        {
            byte[] response = tp20.GetResponse(new byte[] { 0x77, 0x7f });

            if (response[7] == 0x77)
            {
                break;
            }
            else if (response[9] != 0x78)
            {
                return false;
            }
        }

        controller.Maximum = 1;
        controller.SetProgress(0);

        return true;
    }



    /// <summary>
    /// Cuts an array into consecutive pieces of chunkSize bytes, the last one shorter; 10 bytes
    /// with size 4 give pieces of 4, 4 and 2, and an empty array gives an empty list.
    /// </summary>
    private List<byte[]> SplitByteArray(byte[] byteArray, int chunkSize)
    {
        List<byte[]> chunks = new List<byte[]>();

        int start = 0;

        while (start < byteArray.Length)
        {
            int remainingBytes = Math.Min(chunkSize, byteArray.Length - start);
            byte[] chunk = new byte[remainingBytes];
            Array.Copy(byteArray, start, chunk, 0, remainingBytes);
            chunks.Add(chunk);

            start += remainingBytes;
        }

        return chunks;
    }

    /// <summary>
    /// Starts routine 0xC5 with a 24-bit start address, 24-bit end address and the two CRC bytes,
    /// then polls its result with 0x33 0xC5 until it is final. Returns true only when the result
    /// status byte is 0x00.
    /// </summary>
    public bool Checksum(int startAddress, int endAddress, byte crc1, byte crc2)
    {
        byte lowStartAdd = (byte)(startAddress & 0xFF);
        byte midStartAdd = (byte)(startAddress >> 8 & 0xFF);
        byte highStartAdd = (byte)(startAddress >> 16 & 0xFF);
        byte lowEndAdd = (byte)(endAddress & 0xFF);
        byte midEndAdd = (byte)(endAddress >> 8 & 0xFF);
        byte highEndAdd = (byte)(endAddress >> 16 & 0xFF);

        // The 10-byte request is 0x31, 0xC5, three start bytes, three end bytes and two CRC bytes,
        // split across two frames.
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x20 + txSequence), 0x00, 0x0A, 0x31, 0xC5, highStartAdd, midStartAdd, lowStartAdd });
        incrementTxSequence();
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), highEndAdd, midEndAdd, lowEndAdd, crc1, crc2 });
        incrementTxSequence();

        while (tp20.WaitACK()) ;

        byte[] response = tp20.GetResponse(new byte[] { 0x71, 0x7f });

        if (response[7] == 0x7f)
        {
            return false;
        }

        // A negative reply with code 0x23 means the routine is still running, so the result is
        // requested again.
        while (true)
        {
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x33, 0xC5 });
            incrementTxSequence();

            while (tp20.WaitACK()) ;

            response = tp20.GetResponse(new byte[] { 0x73, 0x7f });

            if (response[7] == 0x7f)
            {
                if (response[9] == 0x23)
                {
                    continue;
                }
                else
                {
                    return false;
                }
            }
            else if (response[9] != 0x00)
            {
                return false;
            }

            break;
        }

        return true;
    }


    /// <summary>
    /// Sends request 0x34 with a 24-bit start address, the byte 0x11 and a 24-bit size, then stores
    /// the largest allowed transfer size from the reply into CHUNK_SIZE.
    /// </summary>
    public bool RequestDownload(int startAddress, int endAddress)
    {

        byte lowStartAdd = (byte)(startAddress & 0xFF);
        byte midStartAdd = (byte)(startAddress >> 8 & 0xFF);
        byte highStartAdd = (byte)(startAddress >> 16 & 0xFF);
        // The size counts both ends: 0x810000–0x81FFFF gives 0x010000.
        int size = endAddress - startAddress + 1;
        byte lowSize = (byte)(size & 0xFF);
        byte midSize = (byte)(size >> 8 & 0xFF);
        byte highSize = (byte)(size >> 16 & 0xFF);
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x20 + txSequence), 0x00, 0x08, 0x34, highStartAdd, midStartAdd, lowStartAdd, 0x11 });
        incrementTxSequence();
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), highSize, midSize, lowSize });
        incrementTxSequence();

        while (tp20.WaitACK()) ;

        byte[] response = tp20.GetResponse(new byte[] { 0x74, 0x7f });

        if (response[7] == 0x7f)
        {
            return false;
        }
        // A 10-byte reply carries a 16-bit size in bytes 8–9, for example 0x0F, 0xFE gives 4094;
        // otherwise only byte 8 is used.
        if (response.Length == 10)
        {
            CHUNK_SIZE = response[8] << 8 | response[9];
        }
        else

        {
            CHUNK_SIZE = response[8];
        }

        return true;
    }

    /// <summary>
    /// Starts erase routine 0xC4 for the range and polls its result with 0x33 0xC4 until a positive
    /// 0x73 arrives. When the start is rejected, fakeErase is returned as the result.
    /// </summary>
    private bool EraseFlash(int startAddress, int endAddress, bool fakeErase)
    {
        byte lowStartAdd = (byte)(startAddress & 0xFF);
        byte midStartAdd = (byte)(startAddress >> 8 & 0xFF);
        byte highStartAdd = (byte)(startAddress >> 16 & 0xFF);

        // Because this flag is false, the end address is sent exactly as given.
        bool IgnoreLastWrite = false;

        if (endAddress != 0 & IgnoreLastWrite)
        {
            ++endAddress;
            int chunkCount = endAddress / chunkSize + 1;
            endAddress = chunkCount * chunkSize;
        }
        byte lowEndAdd = (byte)(endAddress & 0xFF);
        byte midEndAdd = (byte)(endAddress >> 8 & 0xFF);
        byte highEndAdd = (byte)(endAddress >> 16 & 0xFF);

        // The 14-byte request is 0x31, 0xC4, three start bytes, three end bytes and the bytes
        // 0x00–0x05, sent over three frames.
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x20 + txSequence), 0x00, 0x0E, 0x31, 0xC4, highStartAdd, midStartAdd, lowStartAdd });
        incrementTxSequence();
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x20 + txSequence), highEndAdd, midEndAdd, lowEndAdd, 0x00, 0x01, 0x02, 0x03 });
        incrementTxSequence();
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x04, 0x05 });
        incrementTxSequence();

        while (tp20.WaitACK()) ;

        byte[] response = tp20.GetResponse(new byte[] { 0x71, 0x7f });

        if (response[7] == 0x7f)
        {
            return fakeErase;
        }

        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x33, 0xC4 });
        incrementTxSequence();
        while (tp20.WaitACK()) ;

        // Codes 0x23 and 0x78 mean the erase is still in progress and the result is requested
        // again; any other negative code fails.
        bool erasing = true;
        while (erasing)
        {
            response = tp20.GetResponse(new byte[] { 0x73, 0x7f });

            if (response[7] == 0x73)
            {
                erasing = false;
            }
            else if (response[9] != 0x23 && response[9] != 0x78)
            {
                return false;
            }
            else
            {
                tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x33, 0xC4 });
                incrementTxSequence();

                while (tp20.WaitACK()) ;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads frames until one has expectedByte at expectedIndex, answering channel-control frames
    /// along the way. Returns null after more than 10 read exceptions, after 5 frames that failed
    /// the filter, or when an 0xA8 frame arrives while 0x76 is expected.
    /// </summary>
    private byte[] GetAndFilterResponse(SAE.J2534.Channel channel, int expectedIndex, int expectedByte)
    {
        byte[] response = null;
        int receivedByteError = 0;
        int errorCount = 0;

        while (response == null)
        {
            if (errorCount > 10)
            {
                response = null;
                break;
            }

            try
            {
                response = channel.GetMessage().Messages[0].Data;

                // While waiting for a transfer reply, an 0xA8 opcode at index 4 means the ECU
                // closed the channel.
                if (expectedByte == 0x76 && response != null)
                {
                    for (int i = 4; i < response.Length; i++)
                    {
                        if (response[4] == 0xA8)
                        {
                            controller.SetMessage("ECU ended connection. Please contact support for assistance.");
                            controller.SetCancelable(true);
                            return null;
                        }
                    }
                }

                // Negative replies (0x7F at index 7) skip this filtering and are returned as they
                // are.
                if (response.Length <= 7 || response[7] != 0x7F)
                {
                    // An 0xA1 frame is answered with channel parameters and dropped unless 0xA1
                    // was the expected byte.
                    if (response[4] == 0xA1)
                    {
                        byte[] continueRx = { 0x00, 0x00, txIdPrefix, txId, 0xA1, 0x0F, 0x8A, 0xFF, 0x4A, 0xFF };

                        channel.SendMessage(continueRx);

                        if (expectedByte != 0xA1)
                        {
                            response = null;
                        }
                    }
                    else if (response[4] == 0xA3)
                    {
                        // required to ack the 0x80ffc0141a76
                        byte[] continueRx = { 0x00, 0x00, txIdPrefix, txId, 0xA1, 0x0F, 0xC1, 0xFF, speed_interval, 0xFF };
                        channel.SendMessage(continueRx);

                        errorCount = 0;

                        response = null;

                        Thread.Sleep(1);

                        continue;
                    }
                    else if (response.Length > expectedIndex)
                    {
                        // A mismatch drops the frame, except when an ACK byte in the 0xB0 range
                        // was expected.
                        if (response[expectedIndex] != expectedByte)
                        {
                            if ((expectedByte & 0xF0) != 0xB0)
                            {
                                response = null;
                            }
                        }
                    }
                    else
                    {
                        response = null;
                    }
                }

                // ACK frames (0xB0 range) do not advance the receive sequence; every other
                // accepted frame does.
                if (response != null)
                {
                    if ((response[4] & 0xF0) != 0xB0)
                    {
                        incrementRxSequence();
                    }
                }
                else
                {
                    if (receivedByteError == 5)
                    {
                        response = null;
                        break;
                    }

                    receivedByteError++;
                }
            }
            catch (Exception)
            {
                errorCount++;
            }
        }

        return response;
    }

    /// <summary>
    /// Requests session sessionType with 0x10 and maps the reply into SessionResponse; code 0x78
    /// keeps it waiting, and an A8 seen by TP20 stops the wait.
    /// </summary>
    private SessionResponse StartDiagnosticSession(bool willDisconnect, byte sessionType)
    {
        // The two length bytes 0x00, 0x02 cover the service byte 0x10 and the session type.
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x10, sessionType });
        incrementTxSequence();
        expectingA8 = true;
        while (tp20.WaitACK()) ;

        bool sessionStarted = false;

        while (!sessionStarted)
        {


            byte[] response = tp20.GetResponse(new byte[] { 0x50, 0x7F, 0xA8 });

            if (response[7] == 0x50)
            {
                sessionStarted = true;
            }
            else if (response[7] == 0x7F)
            {
                if (response[9] == 0x33)
                {
                    return SessionResponse.NEED_SECURITY_ACCESS;
                }
                else if (response[9] != 0x78)
                {
                    return SessionResponse.REJECT;
                }
            }
            else if (tp20.A8 == true)
            {
                break;
            }


        }

        // With willDisconnect set, it keeps waiting until TP20 reports the A8, answers with its
        // own A8 and clears the flags.
        if (willDisconnect)
        {
            // Wait for A8 after a ACK from the ECU
            while (tp20.A8 != true)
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

    /// <summary>
    /// Sends the 0xA3 channel test and returns whether the first reply's opcode at index 4 is 0xA1.
    /// </summary>
    private bool TestChannel(SAE.J2534.Channel channel)
    {
        channel.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, 0xa3 });
        var response = channel.GetMessage().Messages[0].Data;
        return response[4] == 0xA1;
    }

    /// <summary>
    /// Reads the whole file, XOR-decodes it into byteArray and deletes the file; any exception is
    /// shown on the dialog and turns into false.
    /// </summary>
    private bool ReadByteFromFile(string inputFilePath)
    {
        try
        {
            // Read all bytes from the file

            byteArray = File.ReadAllBytes(inputFilePath);

            // Decrypt the read data
            byteArray = XORDecrypt(byteArray, "BELDADOR");

            // Remove the reprogramming file
            File.Delete(inputFilePath);

            return true;
        }
        catch (Exception ex)
        {
            controller.SetMessage("An error has occured: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Blocks the calling thread for the given number of seconds while showing a countdown, then
    /// restores the previous maximum; Delay(5) shows progress 0 to 4 and takes about five seconds.
    /// </summary>
    private void Delay(int seconds)
    {
        // Save maximum
        double previous = controller.Maximum;

        // Change to countdown
        controller.Maximum = seconds;

        // Update the GUI every second
        for (int i = 0; i < seconds; i++)
        {
            controller.SetProgress(i);
            System.Threading.Thread.Sleep(1000);
        }

        // Put back original maximum
        controller.Maximum = previous;
    }

    /// <summary>
    /// Stores the range as an uppercase hex string with no separators, two characters per byte.
    /// </summary>
    private void SelectContentWithAddressRange(int startAddress, int endAddress)
    {
        byte[] selectedHexContent = SelectBytesWithAddressRange(startAddress, endAddress);

        hexContent = BitConverter.ToString(selectedHexContent).Replace("-", "");
    }

    /// <summary>
    /// Copies an inclusive range out of byteArray: 0 to 0x5FFF gives 0x6000 bytes, and 0 to 0 gives
    /// one byte. A range that starts below zero or runs past the end throws.
    /// </summary>
    private byte[] SelectBytesWithAddressRange(int startAddress, int endAddress)
    {
        int startIndex = startAddress;
        int byteCount = endAddress - startAddress + 1;

        if (startIndex >= 0 && startIndex + byteCount <= byteArray.Length)
        {
            byte[] selectedBytes = new byte[byteCount];
            Array.Copy(byteArray, startIndex, selectedBytes, 0, byteCount);
            return selectedBytes;
        }
        else
        {
            throw new Exception("Address range is not valid or exceeds the bounds of the array.");
        }
    }

    /// <summary>
    /// Parses the seed as a hexadecimal string (the 0x prefix is accepted) and runs the instruction
    /// tape on it to get the 32-bit key.
    /// </summary>
    private uint ResolveSA2(string seedString)
    {
        // Convert the seed from hex string to 32bit uint
        uint seed = Convert.ToUInt32(seedString, 16);

        // Start it up
        Sa2SeedKey sa2SeedKey = new Sa2SeedKey(sa2InstructionTape, seed);

        return sa2SeedKey.Execute();
    }

    /// <summary>
    /// Keeps the counter within 4 bits because it is added to the opcode nibble: 0xF wraps to 0x0.
    /// </summary>
    private void incrementTxSequence()
    {
        if (txSequence == 0xF)
        {
            txSequence = 0x00;
        }
        else
        {
            ++txSequence;
        }
    }

    private void incrementRxSequence()
    {
        if (rxSequence == 0xF)
        {
            rxSequence = 0x00;
        }
        else
        {
            ++rxSequence;
        }
    }

    /// <summary>
    /// Used after each channel setup, so the first frame on a new channel carries sequence 0.
    /// </summary>
    private void resetTxSequence()
    {
        txSequence = 0;
    }

    private void resetRxSequence()
    {
        rxSequence = 0;
    }


    /// <summary>
    /// Requests a seed with 0x27 0x01, builds four seed bytes, runs them through the tape, and
    /// sends the key with 0x27 0x02. Returns true when all three leading seed bytes are zero, or
    /// when the key reply is 0x67 with status 0x34.
    /// </summary>
    private bool StartSeed()
    {
        // Length 0x0002 covers the service byte 0x27 and the sub-function 0x01.
        tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), 0x00, 0x02, 0x27, 0x01 });
        incrementTxSequence();

        while (tp20.WaitACK()) ;

        byte[] response = tp20.GetResponse(new byte[] { 0x67, 0x7f });

        if (response[7] == 0x67)
        {
            // The first frame holds only three seed bytes at indexes 9–11; the fourth comes from
            // the next frame.
            byte[] seedArray = new byte[] { response[9], response[10], response[11], 0x00 };

            // Sometimes the first response doesnt have all the seed.
            response = tp20.GetNextResponse();

            for (int i = 0; i < response.Length; i++)
            {
                System.Diagnostics.Debug.Write($"0x{response[i]:X} ");
            }

            System.Diagnostics.Debug.WriteLine("");

            // In the following frame, index 5 is the first data byte after 4 header bytes and the
            // opcode.
            seedArray[3] = response[5];

            if (seedArray[0] == 0x00 && seedArray[1] == 0x00 && seedArray[2] == 0x00)
            {
                System.Diagnostics.Debug.WriteLine("Seed already resolved");

                // Key already resolved
                return true;
            }

            // The seed is turned into a hex string only so ResolveSA2 can parse it back; bytes
            // 0x12,0x34,0x56,0x78 give "0x12345678".
            string seedString = "0x" + Convert.ToHexString(seedArray);

            Thread.Sleep(5);

            // Resolve SA2 key
            uint seedSolution = ResolveSA2(seedString);

            // BitConverter orders bytes by machine endianness, so on a little-endian host key[3]
            // is the most significant byte and the key goes out high byte first.
            byte[] key = BitConverter.GetBytes(seedSolution);

            // Send
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x20 + txSequence), 0x00, 0x06, 0x27, 0x02, key[3], key[2], key[1] });
            incrementTxSequence();
            tp20.SendMessage(new byte[] { 0x00, 0x00, txIdPrefix, txId, (byte)(0x10 + txSequence), key[0] });
            incrementTxSequence();

            while (tp20.WaitACK()) ;

            // The key request is six bytes long: 0x27, 0x02 and four key bytes, split so the last
            // key byte goes in the closing frame.
            response = tp20.GetResponse(new byte[] { 0x67, 0x7f });

            if (response[7] == 0x67 && response[9] == 0x34)
            {
                return true;
            }
        }
        return false;
    }

}
