/*
 * Drives a framed request and acknowledgement link to an ECU over a J2534 CAN channel. The
 * constructor opens the device and channel, and ChannelSetup must run next because it negotiates
 * the identifiers, creates the stopwatches and starts the console writer thread. SendMessage calls
 * ReceiveMessage after every send, and ReceiveMessage can call SendMessage again for keep-alives,
 * resends and acknowledgements, so the two recurse. Received data frames pile up in
 * receivedMessages until GetResponse or GetNextResponse takes them out, and log lines go through a
 * queue that a background thread writes to the console.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace TelveLia
{
    public class TP20 : IDisposable
    {
        public bool skip = false;
        public SAE.J2534.Channel channel = null;
        /// <summary>
        /// Set when a frame whose byte 4 has high nibble 1 is sent, and cleared when a frame with
        /// high nibble 0xB arrives; while it is set, ReceiveMessage resends lastMessageSent every
        /// time more than 30 ms have passed.
        /// </summary>
        bool waitingForACK = false;
        /// <summary>
        /// Becomes true only when a 0xA8 frame arrives while flasher.expectingA8 is true.
        /// </summary>
        public bool A8 = false;

        //J2534 device attribute
        private SAE.J2534.API API = null;
        private SAE.J2534.Device device = null;
        /// <summary>
        /// Holds the last frame with byte 4 high nibble 1 or 2, so keep-alives and acknowledgements
        /// never replace the data frame that a resend repeats.
        /// </summary>
        private byte[] lastMessageSent = null;

        private Stopwatch timerLastMessageSent = null;
        private Stopwatch timerLastMessageReceived = null;
        private Stopwatch timerACK = null;
        private Flasher flasher = null;

        /// <summary>
        /// Keys come from receiveMessageUID, which starts at 1 and only grows, so the first entry
        /// is always the oldest unread frame.
        /// </summary>
        public SortedDictionary<ulong, byte[]> receivedMessages = new SortedDictionary<ulong, byte[]>();
        private ulong receiveMessageUID = 1;

        /// <summary>
        /// Minimum number of milliseconds between two sends, enforced by busy-waiting in
        /// SendMessage.
        /// </summary>
        private int stMin;

        private ConcurrentQueue<string> messageQueue = new ConcurrentQueue<string>();
        private AutoResetEvent messageEvent = new AutoResetEvent(false);

        /// <summary>
        /// load passthru dll and connect the channel
        /// </summary>
        /// <param name="driverFileName"></param>
        /// <param name="flasher"></param>
        /// <param name="stMin"></param>
        public TP20(string driverFileName, Flasher flasher, int stMin = 1)
        {
            //Init device
            API = SAE.J2534.APIFactory.GetAPI(driverFileName);
            device = API.GetDevice();
            channel = device.GetChannel(SAE.J2534.Protocol.CAN, SAE.J2534.Baud.CAN, SAE.J2534.ConnectFlag.CAN_ID_BOTH);

            this.flasher = flasher;
            this.stMin = stMin;
            Debug.WriteLine($"Flashing speed {stMin}");
        }

        /// <summary>
        /// Setup the channel to receive ECU answer
        /// </summary>
        public bool ChannelSetup()
        {
            //Default value
            channel.DefaultRxTimeout = 300;
            channel.ClearMsgFilters();
            //Filter
            channel.StartMsgFilter(new SAE.J2534.MessageFilter(SAE.J2534.UserFilterType.PASS, new byte[] { 0x00, 0x00, 0x02, 0x01 }));
            // The reply is only accepted if byte 5 is 0xD0, and its bytes 6 to 9 supply the
            // identifiers used for the rest of the session.
            channel.SendMessage(new byte[] { 0x00, 0x00, 0x02, 0x00, 0x01, 0xC0, 0x00, 0x10, 0x00, 0x03, 0x01 });
            byte[]? response = null;
            // Makes up to five reads; a read that throws, for example on timeout, or a reply of
            // five bytes or fewer just moves on to the next try.
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    response = channel.GetMessage().Messages[0].Data;
                    if (response.Length > 5)
                        break;
                }
                catch (Exception) { }
            }

            if (response == null)
                return false;

            //It did not reply by Channel setup positive response
            if (response[5] != 0xD0)
            {
                return false;
            }

            // The prefix bytes become byte 2 and the id bytes byte 3 of every CAN identifier that
            // follows; for example rxIdPrefix 0x07 and rxId 0x40 give the filter 00 00 07 40.
            flasher.rxId = response[6];
            flasher.rxIdPrefix = response[7];
            flasher.txId = response[8];
            flasher.txIdPrefix = response[9];

            channel.ClearMsgFilters();
            //Filter
            channel.StartMsgFilter(new SAE.J2534.MessageFilter(SAE.J2534.UserFilterType.PASS, new byte[] { 0x00, 0x00, flasher.rxIdPrefix, flasher.rxId }));
            channel.SendMessage(new byte[] { 0x00, 0x00, flasher.txIdPrefix, flasher.txId, 0xA0, 0x0F, 0x8A, 0xFF, 0x30, 0xFF });
            try
            {
                response = channel.GetMessage().Messages[0].Data;
            }
            catch (Exception)
            {
                // A missing reply here marks the ECU as bricked only when the flasher asked for
                // that check.
                if (flasher.checkForBrick)
                {
                    flasher.brickedECU = true;
                }
                return false;
            }

            // The parameters request sent above has 0xA0 at byte 4, and only a reply with 0xA1 at
            // byte 4 counts as accepted.
            if (response[4] != 0xA1)
            {
                return false;
            }

            //Default value
            channel.DefaultRxTimeout = 0;
            if (flasher.data._consoleWindow != null)
                Console.WriteLine($"RX Timeout : {channel.DefaultRxTimeout}");
            // SendMessage and ReceiveMessage use these timers, so they throw if called before a
            // successful ChannelSetup; timerLastMessageReceived is not started, so it reads 0
            // until the first received message restarts it.
            timerLastMessageSent = new Stopwatch();
            timerLastMessageSent.Start();
            timerLastMessageReceived = new Stopwatch();
            timerACK = new Stopwatch();

            // A background thread, so it does not keep the process alive when the application
            // exits.
            Thread writerThread = new Thread(ConsoleWriter);
            writerThread.IsBackground = true;
            writerThread.Start();
            return true;
        }

        public void SendMessage(byte[] message)
        {
            while (timerLastMessageSent.ElapsedMilliseconds < stMin) ; //ensure delay between two sent message (stMin)
            // A frame with high nibble 1 expects an acknowledgement from the ECU, so the resend
            // timer starts here.
            if ((message[4] >> 4) == 0x1)
            {//single frame message
                waitingForACK = true;
                timerACK.Restart();
            }

            if (message[4] >> 4 == 0x1 || message[4] >> 4 == 0x2)
            {
                lastMessageSent = message; //store last FULL message sent to be able to resend it if necessary
            }
            channel.SendMessage(message);

            if (!IsConsoleClosed())
                LogMessage("TX " + string.Join(" ", message.Skip(4).Select(n => "0x" + n.ToString("X"))));
            timerLastMessageSent.Restart();
            // Polling right after each send handles acknowledgements, keep-alives and resends
            // inline, without a separate receive thread.
            ReceiveMessage();
        }

        /// <summary>
        /// Returns true while the last frame with high nibble 1 is still unacknowledged; callers
        /// poll it until it turns false.
        /// </summary>
        public bool WaitACK()
        {
            ReceiveMessage();
            return waitingForACK;
        }

        public void ReceiveMessage()
        {
            // While a 0xA8 disconnect is expected, both the 20 s timeout and the keep-alive are
            // skipped.
            if (flasher.expectingA8 == false)
            {//too long without message => exit
                if (timerLastMessageReceived.ElapsedMilliseconds > 20000)
                    throw new Exception("Connection has timed out.");

                //too long without message from ECU => TESTER PRESENT
                if (timerLastMessageReceived.ElapsedMilliseconds > 40 && timerLastMessageSent.ElapsedMilliseconds > 40)
                {
                    // SendMessage restarts timerLastMessageSent, so the next 0xA3 keep-alive goes
                    // out only after another 40 ms of silence from both sides.
                    SendMessage(new byte[] { 0x00, 0x00, flasher.txIdPrefix, flasher.txId, 0xA3 });
                }
            }

            //Send back last message in case of no response from ECU after a delay
            if (waitingForACK && timerACK.ElapsedMilliseconds > 30)
            {
                // Because the resent frame has high nibble 1, SendMessage restarts timerACK,
                // giving the ECU another 30 ms before the next resend.
                SendMessage(lastMessageSent);
            }

            //receive messages
            bool receiveMore = true;
            while (receiveMore)
            {
                receiveMore = false;

                SAE.J2534.GetMessageResults? results = null;
                try
                {
                    // With DefaultRxTimeout at 0 this returns at once, and an exception or a null
                    // result simply ends this poll.
                    results = channel.GetMessage();
                }
                catch (Exception)
                {
                    return;
                }

                if (results == null) { return; }

                foreach (SAE.J2534.Message message in results.Messages)
                {
                    byte[] data = message.Data;
                    if (data.Length > 4)
                    {
                        //Skip first 4 byte
                        if (!IsConsoleClosed())
                            LogMessage("RX " + string.Join(" ", data.Skip(4).Select(n => "0x" + n.ToString("X"))));
                        //Tester present from ECU
                        if (!flasher.expectingA8 && data[4] == 0xA3)
                        {
                            //Answer TesterPresent
                            SendMessage(new byte[] { 0x00, 0x00, flasher.txIdPrefix, flasher.txId, 0xA1, 0x0F, 0x8A, 0xFF, 0x4A, 0xFF });
                        }
                        //Controls if it's a failed answer 0x9X
                        else if (data[4] >> 4 == 0x9)
                        {
                            Debug.WriteLine("0x9 FAIL");
                            Stopwatch timer = new Stopwatch();
                            timer.Start();
                            //The answer should not be faster than 50 ms
                            while (timer.ElapsedMilliseconds < 50) ;
                            SendMessage(lastMessageSent);
                        }
                        else if (data[4] >> 4 == 0xB)
                        {
                            waitingForACK = false; //got the ACK => no need to be resend
                        }
                        else if (data[4] == 0xA8)
                        {
                            if (!flasher.expectingA8)
                                throw new Exception("ECU has ended connection.");
                            A8 = true;
                        }
                        else
                        {
                            //Last frame expecting an ACK
                            if (data[4] >> 4 == 0x1)
                            {
                                // The acknowledgement number is the received sequence plus one,
                                // wrapping at 16; for example 0x13 yields 0xB4 and 0x1F yields
                                // 0xB0.
                                byte sequence = (byte)(data[4] & 0x0F);
                                SendMessage(new byte[] { 0x00, 0x00, flasher.txIdPrefix, flasher.txId, (byte)(0xB0 + GetNextSequence(sequence)) });
                                timerLastMessageSent.Restart();
                            }
                        }

                        // Frames with high nibble 1 or 2 are stored even when they were also
                        // acknowledged above.
                        if (data[4] >> 4 == 0x1 || data[4] >> 4 == 0x2)
                        {
                            receivedMessages.Add(receiveMessageUID++, data);
                        }

                        // High nibble 2 means more frames follow without an acknowledgement, so
                        // the foreach stops here and a fresh GetMessage call is made.
                        if (data[4] >> 4 == 0x2)
                        {
                            receiveMore = true; //Got message -> check for more message
                            break;
                        }
                    }

                    // Runs for each message of the batch that does not trigger the break above,
                    // including messages of four bytes or fewer.
                    timerLastMessageReceived.Restart();
                }
            }
        }

        /// <summary>
        /// Blocks until a stored frame has byte 7 equal to one of expectedResponsesID; the only way
        /// out without a match is the exception ReceiveMessage throws after 20 s without any
        /// received message.
        /// </summary>
        public byte[] GetResponse(params byte[] expectedResponsesID)
        {
            ulong storedKey = 0;
            byte[]? response = null;
            //Wait for response
            while (response == null)
            {
                ReceiveMessage();
                foreach (KeyValuePair<ulong, byte[]> queuedResponse in receivedMessages)
                {
                    ulong key = queuedResponse.Key;
                    byte[]? msg = queuedResponse.Value;

                    if (msg != null)
                    {
                        // Frames of eight bytes or fewer, or with no match, stay in the dictionary
                        // for later calls.
                        if (msg.Length > 7 && Array.Exists(expectedResponsesID, element => element == msg[7])) //get response
                        {
                            storedKey = key;
                            response = msg;
                            break;
                        }
                    }
                }
            }

            //remove the stored answer
            receivedMessages.Remove(storedKey);

            return response;
        }

        /// <summary>
        /// Get the next un-read response received chronologically
        /// </summary>
        /// <returns></returns>
        public byte[] GetNextResponse()
        {
            //Wait for response
            while (receivedMessages.Count == 0)
            {
                ReceiveMessage();
            }
            // Element 0 of the sorted dictionary is the smallest key, the oldest stored frame, and
            // a copy of it is returned.
            KeyValuePair<ulong, byte[]> pair = receivedMessages.ElementAt(0);
            byte[]? msg = (byte[])pair.Value.Clone();
            receivedMessages.Remove(pair.Key);

            return msg;
        }

        /// <summary>
        /// Wraps the four-bit sequence, so 0x0F goes back to 0x00.
        /// </summary>
        private byte GetNextSequence(byte currentSequence)
        {
            if (currentSequence == 0x0F)
            {
                return 0x00;
            }
            return (byte)(currentSequence + 1);
        }

        /// <summary>
        /// The protocol thread only enqueues, so slow console output never delays frame timing.
        /// </summary>
        private void LogMessage(string message)
        {
            messageQueue.Enqueue(message);
            messageEvent.Set();
        }

        public bool IsConsoleClosed()
        {
            if (flasher.data.consoleOpen == false)
                return true;
            else
                return false;
        }

        private void ConsoleWriter()
        {
            while (true)
            {
                // Wait for a signal that there's a new message to log
                messageEvent.WaitOne();

                // Keep dequeuing and logging messages until the queue is empty
                while (messageQueue.TryDequeue(out string message))
                {
                    // The 2 ms pause after each line limits how fast the console fills; this loop
                    // never ends.
                    Console.WriteLine(message);
                    Thread.Sleep(2);
                }
            }
        }

        /// <summary>
        /// Disposes in the reverse order of creation: channel, then device, then API.
        /// </summary>
        public void Dispose()
        {
            //Dispose
            if (channel != null)
            {
                channel.Dispose();
            }
            if (device != null)
            {
                device.Dispose();
            }
            if (API != null)
            {
                API.Dispose();
            }
        }
    }
}
