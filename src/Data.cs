/*
 * Keeps one text-line socket session to the tune server, sends it pipe-separated commands, and
 * turns its replies into shared state and UI updates. The constructor connects at once and sends
 * the version line. After that, UI code calls Login, LoadToken, Fetch, VinLock, StartFlash and
 * CompleteFlash, and each of them first checks that a session exists. OnMessageReceived runs for
 * every incoming line, using the first field to choose a case. It sets flags, the flash speed and
 * the flash session id, and it hands parsed tunes or calibrations to whichever window is current.
 * The session becomes null on disconnect or on a BAD_VERSION reply, and from then on every sender
 * shows an error popup instead of writing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Mina.Transport.Socket;
using Mina.Filter.Logging;
using Mina.Filter.Codec;
using Mina.Filter.Codec.TextLine;
using Mina.Core.Service;
using Mina.Core.Session;

namespace TelveLia
{


    /// <summary>
    /// One instance owns the connection, the options the server grants at login, and the window
    /// that receives dialogs. Its fields are written both from UI calls and from the connector's
    /// receive and close callbacks.
    /// </summary>
    public class Data
    {
        public string appVersion;
        /// <summary>
        /// Mirrors the last text passed to UpdateTask, so the status can be read without going
        /// through the UI thread.
        /// </summary>
        public string currentTask;
        /// <summary>
        /// Filled from the second field of a LOGIN_GOOD reply.
        /// </summary>
        public string user_name = "";
        /// <summary>
        /// Recorded by Login, and written to the saved settings only once LOGIN_GOOD arrives.
        /// </summary>
        public string email = "";
        /** Content of RAW ID **/
        public string rawID = "";
        /// <summary>
        /// VIN from the last Fetch. It is sent back together with rawID when the server asks for
        /// FULL_ID.
        /// </summary>
        public string vinCopy = "";
        private TextBlock task = null;
        /// <summary>
        /// Null until SetWindow is called, and while it is null PopUp shows nothing.
        /// </summary>
        private MetroWindow window = null;

        /** Connection **/
        private IoSession session;
        /// <summary>
        /// Becomes true only when GOOD_VERSION carries "1", and no shown code resets it. It is
        /// shown as ONLINE or OFFLINE in the status after login.
        /// </summary>
        public bool support_state = false;

        /** Flashing options **/
        public bool smartWriting = false;
        public bool fullWrite = false;
        /// <summary>
        /// Set from a "ws-N" login option, parsed as a decimal byte. Dealer logins always force it
        /// to 8.
        /// </summary>
        public byte flashingSpeed = 0x00;
        public bool flashingLocked = false;
        /// <summary>
        /// Id from the last FLASH reply, which CompleteFlash echoes back. It stays 0 until such a
        /// reply arrives.
        /// </summary>
        private int flashSessionID = 0;

        /** process **/
        public bool needPatch = true;
        public bool useOldProtocol = false;
        /// <summary>
        /// Set by BAD_VERSION so that Login can explain why the session is gone.
        /// </summary>
        private bool badVersion = false;

        /** Dealer Mode **/
        public bool dealerMode = false;
        /// <summary>
        /// Token accepted by the server, used by StartFlash in dealer mode. It is only copied from
        /// unconfirmedToken when a TINF reply arrives.
        /// </summary>
        private string loadedToken = "";
        /// <summary>
        /// Last token sent by LoadToken. A TOKEN_ERROR reply leaves it unpromoted, so loadedToken
        /// keeps its previous value.
        /// </summary>
        private string unconfirmedToken = "";

        // Debug Console
        public ConsoleWindow _consoleWindow = null;
        public bool consoleOpen = false;
        public static string driver = "";
        public bool patchingProcessStarted = false;


        /// <summary>
        /// The text-line codec turns each incoming line into a string and each written string into
        /// a line. That is why OnMessageReceived casts e.Message to string and the senders write
        /// plain strings.
        /// </summary>
        private IoConnector connector = new AsyncSocketConnector();

        /// <summary>
        /// Handlers are attached before connecting so that the reply to the version line is not
        /// missed. tb must be non-null, because ConnectServer reports its result through
        /// UpdateTask.
        /// </summary>
        public Data(TextBlock tb, bool dealerMode)
        {
            task = tb;
            connector.FilterChain.AddLast("logger", new LoggingFilter());

            connector.FilterChain.AddLast("codec", new ProtocolCodecFilter(new TextLineCodecFactory()));

            connector.MessageReceived += OnMessageReceived;//On ajoute un listener qui va permettre de traiter les messages recus
            // Clearing the session on close is what routes later sends to the disconnected popup.
            connector.SessionClosed += OnSessionClosed;

            // Must be assigned before ConnectServer, which picks its status text from it.
            this.dealerMode = dealerMode;

            ConnectServer();
        }

        /// <summary>
        /// Reply handlers cast this window to MainWindow, TunesBrowser or DealerWindow depending on
        /// the message. The window set here must therefore match the reply that is expected next.
        /// </summary>
        public void SetWindow(MetroWindow window)
        {
            this.window = window;
        }

        public void UpdateTaskTB(TextBlock tb)
        {
            task = tb;
        }

        /// <summary>
        /// Called from connector callback threads, so the text block is updated through its
        /// Dispatcher. Invoke blocks until the UI thread has applied the text.
        /// </summary>
        private void UpdateTask(String s)
        {
            task.Dispatcher.Invoke(
                () => { task.Text = s; }
            );
            currentTask = s;
        }

        /// <summary>
        /// The lambda is async, so Invoke returns at its first await and PopUp does not wait for
        /// the user to dismiss the message. Any open controller on a TunesBrowser or DealerWindow
        /// is closed first, so the message is not left behind it.
        /// </summary>
        public void PopUp(String title, String message)
        {
            window?.Dispatcher.Invoke(async () => {
                if (window != null)
                {
                    if (window is TunesBrowser)
                    {
                        TunesBrowser tuneBrowser = (TunesBrowser)window;

                        if (tuneBrowser.controller.IsOpen)
                        {
                            await tuneBrowser.controller.CloseAsync();
                        }
                    }

                    if (window is DealerWindow)
                    {
                        DealerWindow dealerWindow = (DealerWindow)window;

                        if (dealerWindow.controller.IsOpen)
                        {
                            await dealerWindow.controller.CloseAsync();
                        }
                    }
                }

                await window.ShowMessageAsync(title, message);
            }
            );
        }


        /// <summary>
        /// The server address comes from the settings and must be an IP literal, because
        /// IPAddress.Parse does not resolve host names. Await blocks the calling thread, here the
        /// constructor, until the connect succeeds or fails.
        /// </summary>
        private void ConnectServer()
        {
            IPEndPoint address = new IPEndPoint(IPAddress.Parse(TelveLia.Properties.Settings.Default.Server), 1510);
            var future = connector.Connect(address).Await();

            if (future.Connected)
            {
                session = future.Session;
                // OnMessageReceived handles the GOOD_VERSION and BAD_VERSION replies to this line.
                session.Write("VERSION|1.3.2");
                if (!dealerMode)
                {
                    UpdateTask("Connected to server. Please log in to access your tunes.");
                }
                else
                {
                    UpdateTask("Connected to server. *DEALER MODE*");
                }
            }
            else
            {
                // session stays null here, so every later send shows the disconnected popup.
                UpdateTask("Server is unreachable, please contact support.");
            }
        }


        /// <summary>
        /// The token is only held as unconfirmed until TINF arrives. Unlike the other senders, it
        /// does nothing when disconnected.
        /// </summary>
        public void LoadToken(String token)
        {
            IoSession session = this.session;
            if (session != null)
            {
                unconfirmedToken = token;
                session.Write("TOKEN|"+token);
            }

        }

        /// <summary>
        /// Dealer mode sends DLOGIN instead of LOGIN. When there is no session, the popup says the
        /// version is outdated if the server rejected it, and otherwise that the connection was
        /// lost.
        /// </summary>
        public void Login(string email, string password)
        {
            IoSession session = this.session;
            if (session != null)
            {
                this.email = email;
                if (!dealerMode) { 
                    session.Write("LOGIN|" + email + "|" + password);
                } else
                {
                    session.Write("DLOGIN|"+ email + "|" + password);
                }
                    
            }
            else if (badVersion)
            {
                PopUp("Outdated version", "Your BeldaDor version is outdated, please update the application.");
            }
            else
            {
                PopUp("An error has occured", "It seems you are no longer connected to the server, please restart the application. If the error persists, please contact the support.");
            }
        }

        /// <summary>
        /// The VIN is kept so that a later FULL_ID request from the server can be answered without
        /// asking the user again.
        /// </summary>
        public void Fetch(String vin, String partNumber)
        {
            IoSession session = this.session;
            if (session != null)
            {
                vinCopy = vin;
                session.Write("FETCH|"+vin+"|"+partNumber);
            }
            else
            {
                PopUp("An error has occured", "It seems you are no longer connected to the server, please restart the application. If the error persists, please contact the support.");
            }
        }

        public void VinLock(String tuneID, String vin)
        {
            IoSession session = this.session;
            if (session != null)
            {
                session.Write("LOCK|" + tuneID + "|" + vin);
            }
            else
            {
                PopUp("An error has occured", "It seems you are no longer connected to the server, please restart the application. If the error persists, please contact the support.");
            }
        }

        /// <summary>
        /// In dealer mode the confirmed token takes the VIN's place. It is an empty string if no
        /// TINF has arrived yet.
        /// </summary>
        public void StartFlash(String tuneID, String vin, String fileUrl)
        {
            IoSession session = this.session;
            if (session != null)
            {
                if (dealerMode == false)
                {
                    session.Write("FLASH|" + tuneID + "|" + vin + "|" + fileUrl);
                } else
                {
                    session.Write("FLASH|" + tuneID + "|" + loadedToken + "|" + fileUrl);
                }
            }
            else
            {
                PopUp("An error has occured", "It seems you are no longer connected to the server, please restart the application. If the error persists, please contact the support.");
            }
            
        }

        /// <summary>
        /// Sends the id from the last FLASH reply, or 0 if none was received.
        /// </summary>
        public void CompleteFlash()
        {
            IoSession session = this.session;
            if (session != null)
            {
                session.Write("FLASHC|" + flashSessionID);
            }
            else
            {
                PopUp("An error has occured", "It seems you are no longer connected to the server, please restart the application. If the error persists, please contact the support.");
            }
        }

        /// <summary>
        /// Each line is split on '|' and the first field selects the case. Commands that match no
        /// case are ignored. Fields after the first are read by index, so each case depends on the
        /// server sending enough fields. Any UI work is pushed to the window's Dispatcher.
        /// </summary>
        private async void OnMessageReceived(object sender, IoSessionMessageEventArgs e)
        {
            String readMessage = ((string)e.Message);


            var args = readMessage.Split("|");

            switch (args[0])
            {
                case "GOOD_VERSION":
                    {
                        // For example, "GOOD_VERSION|1" marks support online, while
                        // "GOOD_VERSION|0" leaves the flag as it was.
                        if (args[1] == "1") {
                            support_state = true;
                        }
                    }
                    break;
                case "BAD_VERSION":
                    {
                        UpdateTask("Server rejected connection : Version mismatch, please update your software.");
                        badVersion = true;
                        // With the session cleared, Login reports an outdated version instead of
                        // sending.
                        session = null;
                    }
                    break;
                case "LOGIN_ERROR":
                    {
                        PopUp("Couldn't login", "The email and password you entered did not match our records. Please double-check and try again.");

                    }
                    break;
                case "LOGIN_GOOD":
                    {
                        
                            // The email is saved only after the server accepts it, so a failed
                            // login does not overwrite the stored address.
                            TelveLia.Properties.Settings.Default.Email = email;
                            TelveLia.Properties.Settings.Default.Save();
                        
                        
                        if (!dealerMode)
                        {
                            UpdateTask("Select a tune to flash on your ECU (Support "+(support_state ? "ONLINE" : "OFFLINE")+")");
                        } else
                        {
                            flashingSpeed = 8;
                            UpdateTask("READY for flashing (Support " + (support_state ? "ONLINE" : "OFFLINE") + ")");
                        }
                            // Options apply only outside dealer mode. A dealer login keeps the
                            // fixed speed set above.
                            user_name = args[1];
                        if (!dealerMode)
                        {
                            // For example, "flalock-1,ws-5" sets flashingLocked and a speed of 5.
                            // Entries without '-' are skipped, so a bare "smawrt" has no effect.
                            // Keys are compared in lower case, and unknown keys are ignored.
                            var options = args[2].Split(",");
                            for (int i = 0; i < options.Length; i++)
                            {
                                var currentOption = options[i];
                                if (currentOption.Contains("-"))
                                {
                                    var optionData = currentOption.Split("-");
                                    switch (optionData[0].ToLower())
                                    {
                                        case "flalock":
                                            {
                                                flashingLocked = true;
                                            }
                                            break;
                                        case "smawrt":
                                            {
                                                smartWriting = true;
                                            }
                                            break;
                                        case "ws":
                                            {
                                                // Parsed as decimal, so "ws-10" gives 10, while a
                                                // value above 255 throws.
                                                flashingSpeed = byte.Parse(optionData[1]);
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                        // Login replies expect the MainWindow to be current. It then switches to
                        // the dealer or tune-selection view.
                        window.Dispatcher.Invoke(delegate ()
                        {
                            MainWindow main = (MainWindow)window;
                            if (dealerMode)
                            {
                                main.LoadDealerWindow();
                            } else
                            {
                                main.LoadTuneSelectionWindow();
                            }
                        });

                        
                    }
                    break;
                case "TINF":
                  if (dealerMode)
                  {
                    // The token is confirmed only now, so StartFlash uses it from this point on.
                    loadedToken = unconfirmedToken;
                    DealerWindow dealerWindow = (DealerWindow)window;
                    window.Dispatcher.Invoke(async () =>
                    {
                      // Field layout: 0 id, 1 name, 2 description, 3 part number, 4
                      // comma-separated hex "start-end" blocks, 5 comma-separated hex sa2 bytes, 6
                      // url, 7 crc32. For example, "0x1000-0x1FFF,2000-2FFF" gives blockStart
                      // 4096, 8192 and blockEnd 8191, 12287.
                      var calibrationArgs = args[1].Split(";");
                      var blockStrings = calibrationArgs[4].Split(",");
                      LinkedList<int> blockStart = new LinkedList<int>();
                      LinkedList<int> blockEnd = new LinkedList<int>();
                      foreach (var blockString in blockStrings)
                      {
                        var blockArr = blockString.Split("-");
                        int start = HexStringToInt(blockArr[0]);
                        int end = HexStringToInt(blockArr[1]);
                        blockStart.AddLast(start);
                        blockEnd.AddLast(end);
                      }
                      var sa2StringList = calibrationArgs[5].Split(",");
                      List<byte> sa2List = new List<byte>();

                      foreach (var sa2String in sa2StringList)
                      {
                        sa2List.Add(HexStringToByte(sa2String));
                      }

                      var calibration = new Calibration
                      {
                        Id = calibrationArgs[0],
                        Name = calibrationArgs[1],
                        Description = calibrationArgs[2],
                        PartNumber = calibrationArgs[3],
                        blockStart = blockStart,
                        blockEnd = blockEnd,
                        sa2 = sa2List.ToArray(),
                        url = calibrationArgs[6],
                        crc32 = calibrationArgs[7]
                      };

                      dealerWindow.LoadCalibration(calibration);

                      // Closes the dealer window's controller once the calibration is loaded.
                      if (dealerWindow.controller != null)
                      {
                        await dealerWindow.controller.CloseAsync();
                      }
                    });
                  }
                break;

                case "TOKEN_ERROR":
                    if (dealerMode == true) {
                        String error = args[1];
                        string error_message = "";



                        // A code other than "0" or "1" leaves the message empty, and the popup
                        // still shows.
                        switch (error)
                        {
                            case "0":
                                error_message = "A technical error has occured, please contact support.";
                                break;
                            case "1":
                                error_message = "Token does not exist or it is no longer active.";
                                break;
                        }
                        PopUp("Token error", error_message);
                        DealerWindow dealerWindow = (DealerWindow)window;
                        window.Dispatcher.Invoke(async () =>
                        {
                            dealerWindow.Debug(error_message);
                        });
                    }


                    break;
                // Every field after the command that contains ';' is one tune, in the same layout
                // as TINF except that field 3 is a version. Fields without ';' are skipped. The
                // finished list replaces the browser's list and closes its controller.
                case "LIST":
                    {
                        TunesBrowser tuneBrowser = (TunesBrowser)window;
                        window.Dispatcher.Invoke(async () =>
                        {
                            
                                List<Tune> tuneList = new List<Tune>();
                            for(int i = 1; i<args.Length;i++)
                            {
                                if (args[i].Contains(";"))
                                {
                                    var tuneArgs = args[i].Split(";");
                                    var blockStrings = tuneArgs[4].Split(",");
                                    LinkedList<int> blockStart = new LinkedList<int>();
                                    LinkedList<int> blockEnd = new LinkedList<int>();
                                    foreach (var blockString in blockStrings)
                                    {
                                        var blockArr = blockString.Split("-");
                                        int start = HexStringToInt(blockArr[0]);
                                        int end = HexStringToInt(blockArr[1]);
                                        blockStart.AddLast(start);
                                        blockEnd.AddLast(end);
                                    }
                                    var sa2StringList = tuneArgs[5].Split(",");
                                    List<byte> sa2List = new List<byte>();

                                    foreach (var sa2String in sa2StringList)
                                    {
                                        sa2List.Add(HexStringToByte(sa2String));
                                    }

                                    var tune = new Tune
                                    {
                                        Id = tuneArgs[0],
                                        Name = tuneArgs[1],
                                        Description = tuneArgs[2],
                                        Version = tuneArgs[3],
                                        blockStart = blockStart,
                                        blockEnd = blockEnd,
                                        sa2 = sa2List.ToArray(),
                                        url = tuneArgs[6],
                                        crc32 = tuneArgs[7]
                                    };

                                    tuneList.Add(tune);
                                }
                            }
                            tuneBrowser.SetTuneList(tuneList);
                            await tuneBrowser.controller.CloseAsync();
                        });
                    }
                    break;
                case "FULL_ID":
                    {
                        // Answers with the rawID and the VIN from the last Fetch. Both are empty
                        // if neither has been set.
                        session.Write("FULL_ID|"+rawID+"|"+ vinCopy);
                    }
                    break;
                    case "IDS":
                        {
                        // Codes other than "0", "1" and "2" show nothing.
                        switch (args[1])
                        {
                            case "0":
                                {
                                    PopUp("Automatic identification error", "The server has reported the automatic identification as failed. Please contact support.");
                                }
                                break;
                            case "1":
                                {
                                    PopUp("File is being processed", "An ECU identification has been submitted previously. The file will be processed by the development team. You will be notified upon completion. Please contact support if you have any questions.");

                                }
                                break;
                            case "2":
                                {
                                    PopUp("ECU identification submitted", "The server has reported no available file for your ECU part number. A complete identification has been forwarded to the development team, and the file will be manually processed within 1-2 business days. Please contact support if you have any questions.");
                                }
                                break;
                        }
                        }
                    break;
                case "FLASH":
                {
                    // Stored for CompleteFlash. A non-numeric id throws.
                    flashSessionID = int.Parse(args[1]);
                }
                break;
            }

        }
        /// <summary>
        /// NumberStyles.HexNumber does not accept a "0x" prefix, so an optional prefix in any
        /// letter case is stripped first. For example, "0x1A" and "1a" both give 26, and "FFFFFFFF"
        /// gives -1, because hex parsing fills all 32 bits.
        /// </summary>
        public int HexStringToInt(String hexString)
        {
          if (hexString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            hexString = hexString.Substring(2);
        }

        // Parse the hex string to an integer
        int result = int.Parse(hexString, System.Globalization.NumberStyles.HexNumber);

        return result;
        }

        /// <summary>
        /// Same prefix handling as HexStringToInt. For example, "0xFF" gives 255, while "100"
        /// overflows a byte and throws.
        /// </summary>
        public byte HexStringToByte(String hexString)
        {
            if (hexString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                hexString = hexString.Substring(2);
            }

            // Parse the hex string to a byte
            byte result = byte.Parse(hexString, System.Globalization.NumberStyles.HexNumber);

            return result;
        }
        /// <summary>
        /// Fires on any close, including one the server starts. Nulling the session makes every
        /// later send show the disconnected popup.
        /// </summary>
        private void OnSessionClosed(object sender, IoSessionEventArgs e)
        {
            UpdateTask("Disconnected from server. Please restart the application.");
            PopUp("An error has occured", "It seems you are no longer connected to the server, please restart the application. If the error persists, please contact the support.");
            session = null;
        }
    }
}
