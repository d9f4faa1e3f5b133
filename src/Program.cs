/*
 * Runs an XMPP helper in one of two modes chosen from the command line. In direct mode one client
 * is built from the arguments and connected, and each incoming message only posts a window message
 * to the window found by class name. In pipe mode RunPipeLoop reads LF-separated requests through
 * PipeHelper on the main thread, and START creates child Program instances kept in ClientMap by
 * id. Each child's message handler queues text in its own MessagesList, which MessageListThread
 * drains every second into RECEIVE packets before posting the window message. ClientMap and each
 * MessagesList are shared across threads under locks, and the static Stopping flag ends the
 * background thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jabber.client;
using System.Runtime.InteropServices;
using bedrock.util;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using jabber.protocol.client;
using jabber.connection;
using System.Threading;

namespace XMPPHelper
{
    class Program
    {
        /// <summary>
        /// Connection settings, filled from the command line in direct mode or from a START request
        /// in pipe mode; VerifyParameters requires every one of them except Resource to be
        /// non-empty.
        /// </summary>
        protected string User, Password, Server, Host, Resource;
        /// <summary>
        /// Default XMPP port; a -port= argument or the START port field overrides it, and
        /// VerifyParameters rejects zero or negative values.
        /// </summary>
        protected int Port = 5222;
        protected JabberClient Client = null;
        protected string WindowClass = "BradaVexDlg";  // Default CL window class
        /// <summary>
        /// WM_APP is 0x8000, so the default is 0x8004, which is 32772; -windowmessage= must be
        /// given in that decimal form because Convert.ToInt32 parses base ten.
        /// </summary>
        protected int WindowMessage = WM_APP + 4;         // Default CL window message
        /// <summary>
        /// Passed unchanged as wParam and lParam to PostMessage; both stay 0 unless set on the
        /// command line, and START never sets them for child clients.
        /// </summary>
        protected int WindowWParam, WindowLParam;           // OS uses this too
        /// <summary>
        /// In a child client this makes Client_OnMessage queue the text for the pipe instead of
        /// posting a window message.
        /// </summary>
        protected bool PipeMode;                            // Indicates we are running using pipes
        /// <summary>
        /// Created only on the instance that runs RunPipeLoop; MessageListThread writes through it,
        /// so it must exist before that thread starts.
        /// </summary>
        protected PipeHelper PipeHelper;

        // Connect/Send parameters
        protected Dictionary<string, Program> ClientMap = new Dictionary<string,Program>();
        /// <summary>
        /// Queue of FROM LF BODY strings for this client, filled by the message event and drained
        /// by MessageListThread; both sides lock the list itself.
        /// </summary>
        protected List<string> MessagesList = new List<string>();
        /// <summary>
        /// Static, so every instance sees the same flag; RunPipeLoop sets it when its read loop
        /// ends, and MessageListThread leaves its loop at the next check, up to about a second
        /// later because of its sleep.
        /// </summary>
        protected static bool Stopping = false;
        /// <summary>
        /// Set by a SEND to a client that is not authenticated; Client_OnAuthenticate then sends
        /// LastTo and LastBody once and clears it, so each client holds at most one pending
        /// message.
        /// </summary>
        protected bool LastMessageFailed = false;
        protected string LastTo = "";
        protected string LastBody = "";
        public static readonly int WM_APP = 0x8000;

        /// <summary>
        /// With a null window name the match is by class only; it returns 0 when no window has that
        /// class, which SendWindowMessage checks.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// PostMessage queues the message and returns without waiting for the window to handle it.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int PostMessage(int hWnd, int Msg, int wParam, int lParam);

        static void Main(string[] args)
        {
            Program client = new Program();
            // Must run before the first Log.log call so file logging follows the registry value;
            // without it, lines go to the console only.
            Log.Initialize();
            Log.log("DCLHelper LAUNCH");

            // Process the command line
            foreach (string param in args)
            {
                // Matching is case-insensitive through ToLower, and the value is everything after
                // the first '=', so "-Password=a=b" gives "a=b"; unknown arguments are ignored and
                // a repeated one overrides the earlier one.
                if ((param != null) && (param.ToLower().StartsWith("-user=")))
                {
                    client.User = param.Substring(param.IndexOf('=') + 1);
                }
                else if ((param != null) && (param.ToLower().StartsWith("-password=")))
                {
                    client.Password = param.Substring(param.IndexOf('=') + 1);
                }
                else if ((param != null) && (param.ToLower().StartsWith("-server=")))
                {
                    client.Server = param.Substring(param.IndexOf('=') + 1);
                }
                else if ((param != null) && (param.ToLower().StartsWith("-host=")))
                {
                    client.Host = param.Substring(param.IndexOf('=') + 1);
                }
                else if ((param != null) && (param.ToLower().StartsWith("-port=")))
                {
                    // Convert.ToInt32 throws on non-numeric text and nothing here catches it, so a
                    // bad -port= value stops the program before it connects.
                    client.Port = Convert.ToInt32(param.Substring(param.IndexOf('=') + 1));
                }
                else if ((param != null) && (param.ToLower().StartsWith("-windowclass=")))
                {
                    client.WindowClass = param.Substring(param.IndexOf('=') + 1);
                }
                else if ((param != null) && (param.ToLower().StartsWith("-windowmessage=")))
                {
                    client.WindowMessage = Convert.ToInt32(param.Substring(param.IndexOf('=') + 1));
                }
                else if ((param != null) && (param.ToLower().StartsWith("-windowwparam=")))
                {
                    client.WindowWParam = Convert.ToInt32(param.Substring(param.IndexOf('=') + 1));
                }
                else if ((param != null) && (param.ToLower().StartsWith("-windowlparam=")))
                {
                    client.WindowLParam = Convert.ToInt32(param.Substring(param.IndexOf('=') + 1));
                }
                else if ((param != null) && (param.ToLower().StartsWith("-pipemode")))
                {
                    // In pipe mode the other arguments go unused, because each START request
                    // carries its own connection settings.
                    client.PipeMode = true;
                }
                else if ((param != null) && (param.ToLower().StartsWith("-resource=")))
                {
                    client.Resource = param.Substring(param.IndexOf('=') + 1);
                }
            }

            Log.log("WindowClass: " + client.WindowClass);
            // Pipe mode is checked first, so -pipemode wins even when full credentials were also
            // given.
            if (client.PipeMode)
            {
                client.RunPipeLoop();
            }
            else if (VerifyParameters(client))
            {
                Console.Out.WriteLine("Connecting...");
                client.Initialize();
                client.Connect();
                Console.Out.WriteLine("Connected");

                // The main thread only sleeps here while the client's events arrive on other
                // threads.
                bool running = true;
                while (running)
                {
                    Thread.Sleep(1000);
                }

                client.Disconnect();
                Console.Out.WriteLine("Disconnected");
            }
            else
            {
                ShowHelp();
            }

            Log.log("BriveNo EXIT");
        }

        /// <summary>
        /// Returns true only when User, Password, Server and Host are non-empty and Port is
        /// positive; for example "-port=0" fails, and Main then shows the help text.
        /// </summary>
        protected static bool VerifyParameters(Program client)
        {
            bool bVerified = false;

            if ((client != null) &&
                (client.User != null) &&
                (client.User.Length > 0) &&
                (client.Password != null) &&
                (client.Password.Length > 0) &&
                (client.Server != null) &&
                (client.Server.Length > 0) &&
                (client.Host != null) &&
                (client.Host.Length > 0) &&
                (client.Port > 0))
            {
                bVerified = true;
            }

            return bVerified;
        }

        protected static void ShowHelp()
        {
            Console.Out.WriteLine("Usage:");
            Console.Out.WriteLine("");
            Console.Out.WriteLine("BriveNo -User=<Username> -Password=<Password> -Server=<Server> -Host=<Host> [-Port=<Port>] [-WindowClass=<WindowClass>] [-WindowMessage=<WindowMessage>] [-WindowWParam=<WindowWParam>] [-WindowLParam=<WindowLParam>] [-Resource=<Resource>]");
            Console.Out.WriteLine("  OR ");
            Console.Out.WriteLine("BriveNo -PipeMode");
            Console.Out.WriteLine("");
            Console.Out.WriteLine("-User=<Username> (ie, 'bobsmith'; Sometimes requires '@whatever.com' portion)");
            Console.Out.WriteLine("-Password=<Password> (ie, 'password')");
            Console.Out.WriteLine("-Server=<Server> (ie 'talk.google.com'; Server and Host commonly the same)");
            Console.Out.WriteLine("-Host=<Host> (ie, 'gmail.com'; Server and Host commonly the same)");
            Console.Out.WriteLine("-Port=<Port> (ie, 5222; Optional, defaults to 5222)");
            Console.Out.WriteLine("-WindowClass=<WindowClass> (ie, BradaVexDlg; Optional, defaults to BradaVexDlg)");
            Console.Out.WriteLine("-WindowMessage=<WindowMessage> (ie, WM_APP + 4; Optional, defaults to WM_APP + 4 (use actual numeric value))");
            Console.Out.WriteLine("-WindowWParam=<WindowWParam> (defaults to 0; This is the WParam for the WindowMessage sent to the WindowClass)");
            Console.Out.WriteLine("-WindowLParam=<WindowLParam> (defaults to 0; This is the LParam for the WindowMessage sent to the WindowClass)");
            Console.Out.WriteLine("-Resource=<Resource> (optional; Specify a random resource (make up a guid or something) incase multiple clients with same login must connect)");
            Console.Out.WriteLine("-PipeMode (Ignores other parameters, creates a pipe to send/receive data)");
        }

        /// <summary>
        /// Creates an client and hooks to its events
        /// </summary>
        protected void Initialize()
        {
            // Must run before Connect, which uses Client; the handlers are attached here so events
            // raised during connect and login are caught.
            Client = new JabberClient();
            Client.NetworkHost = Host;
            Client.User = User;
            Client.Server = Server;
            Client.Password = Password;
            Client.Port = Port;
            Client.Resource = Resource;
            Client.OnMessage += new MessageHandler(Client_OnMessage);
            Client.OnAuthenticate += new bedrock.ObjectHandler(Client_OnAuthenticate);
            Client.OnInvalidCertificate += new RemoteCertificateValidationCallback(Client_OnInvalidCertificate);
            Client.OnError += new bedrock.ExceptionHandler(Client_OnError);
            Client.OnDisconnect += new bedrock.ObjectHandler(Client_OnDisconnect);
            Client.OnConnect += new StanzaStreamHandler(Client_OnConnect);
            Client.OnStreamError += new jabber.protocol.ProtocolHandler(Client_OnStreamError);
            Client.OnAuthError += new jabber.protocol.ProtocolHandler(Client_OnAuthError);
        }

        void Client_OnAuthError(object sender, XmlElement rp)
        {
            Console.Out.WriteLine("OnAuthError()");
            Log.log("OnAuthError()");
        }

        void Client_OnStreamError(object sender, XmlElement rp)
        {
            Console.Out.WriteLine("OnStreamError()");
            Log.log("OnStreamError()");
        }

        void Client_OnConnect(object sender, StanzaStream stream)
        {
            Console.Out.WriteLine("OnConnect()");
            Log.log("OnConnect()");
        }

        void Client_OnDisconnect(object sender)
        {
            Console.Out.WriteLine("OnDisconnect()");
            Log.log("OnDisconnect()");
        }

        void Client_OnError(object sender, Exception ex)
        {
            Console.Out.WriteLine("OnError() - " + ex.ToString());
            Log.log("OnError()");
        }

        /// <summary>
        /// Despite the event name, this callback decides whether the server certificate is
        /// accepted.
        /// </summary>
        bool Client_OnInvalidCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Console.Out.WriteLine("OnInvalidCertificate()");
            Log.log("OnInvalidCertificate() (Rejecting Invalid Certificate)");

            // Accepts only when no SSL policy errors were reported, so any chain or name error
            // rejects the connection.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        void Client_OnAuthenticate(object sender)
        {
            Console.Out.WriteLine("OnAuthenticate()");
            Log.log("OnAuthenticate()");
                
            // Re-send message if it failed before
            if (LastMessageFailed == true)
            {
                Console.Out.WriteLine("OnAuthenticate() resending last message");
                Client.Message(LastTo, LastBody);
                LastMessageFailed = false;
            }
        }

        void Client_OnMessage(object sender, Message msg)
        {
            Console.Out.WriteLine("OnMessage() " + msg.From + ": " + msg.Body);
            Log.log("OnMessage()" + msg.From + ": " + msg.Body);

            // In direct mode no text leaves the process; the window only receives the signal that
            // something arrived.
            if (PipeMode)
            {
                // A message without a body (a typing notification, a bounce) has nothing for CL.
                if (msg.Body != null)
                {
                    // Add to the message list so the MessageListThread can send it
                    lock (MessagesList)
                    {
                        // Every line break in the sender and body becomes a lone CR through
                        // translateSend, so the LF separator stays unambiguous; for example, body
                        // "a\r\nb" from "x@y" is queued as "x@y\na\rb".
                        MessagesList.Add(translateSend(msg.From) + "\n" + translateSend(msg.Body));
                    }
                }
            }
            else
            {
                SendWindowMessage();
            }
        }

        protected void SendWindowMessage()
        {
            Log.log("WindowClass = " + WindowClass);

            // Get the window handle so we can send messages to it
            // elsewhere in the methods.
            int hWnd = FindWindow(WindowClass, null);
            // FindWindow gives 0 when no window has the class, and then only a log line is
            // written.
            if (hWnd != 0)
            {
                PostMessage(hWnd, WindowMessage, WindowWParam, WindowLParam);
                Log.log("SendWindowMessage() - Sending message to CL window to indicate new messages");
            }
            else
            {
                Log.log("SendWindowMessage() - Failed to find CL window, unable to notify CL of message changes");
            }
        }

        /// <summary>
        /// CRLF is replaced first so that it becomes one CR rather than two; for example,
        /// "a\r\nb\nc" becomes "a\rb\rc".
        /// </summary>
        protected string translateSend(string sMessage)
        {
            // Replace LF with CR
            sMessage = sMessage.Replace("\r\n", "\r");
            sMessage = sMessage.Replace("\n", "\r");

            return sMessage;
        }

        /// <summary>
        /// Used on incoming fields, where each CR becomes CRLF, so "a\rb" becomes "a\r\nb".
        /// </summary>
        protected string translateReceive(string sMessage)
        {
            sMessage = sMessage.Replace("\r", "\r\n");

            return sMessage;
        }

        /// <summary>
        /// Connects to the XMPP server.
        /// </summary>
        protected void Connect()
        {
            Console.Out.WriteLine("Connecting to " + User + " (" + Host + ", " + Server + ")");
            Log.log("Connecting to " + User + " (" + Host + ", " + Server + ")");

            // Connect to the XMPP server for sending
            Client.Connect();
            // Login follows Connect on the same client; SEND also calls Connect again for a client
            // that is not authenticated.
            Client.Login();
        }

        protected void Disconnect()
        {
            // Used by STOP for one client and by CloseClients for all of them.
            Client.Close();
        }

        /// <summary>
        /// Runs pipe loop to communicate with CLPPC
        /// </summary>
        protected void RunPipeLoop()
        {
            // Runs on the main thread and handles one LF-separated request at a time until QUIT,
            // CL closing its pipe, or an exception.
            PipeHelper = new PipeHelper();
            bool bContinue = true;
            string sData = null;
            string[] sDataArray = null;
            string sCommand = null;
            Program client = null;
            int nIndex = 0;
            string sId = null;
            // Created now but started only after both pipes are connected, since it writes through
            // PipeHelper.
            Thread pipeMsgThread = new Thread(MessageListThread);
            

            Log.log("RunPipeLoop() START");

            // CreatePipes returns false when building either pipe throws, and then no thread or
            // client is started.
            if (!PipeHelper.CreatePipes())
            {
                Log.log("RunPipeLoop() END, failed to create pipes");
                return;
            }

            Log.log("Created pipes");

            // Polls every 100 ms until both pipes report connected, with no timeout.
            PipeHelper.WaitForConnection();

            Log.log("WaitForConnection() completed");

            // Also start a thread to watch the message list for any new
            // incoming message so we can notify OS about it.
            pipeMsgThread.Start();

            Log.log("Connection with CL established");
            try
            {
                while (bContinue)
                {
                    // ReadString returns null for a header cut short, a negative size or an
                    // IOException, and each of these ends the loop below.
                    sData = PipeHelper.ReadString();
                    if (sData != null)
                    {
                        // Each request uses LF (\n) to separate the data in the string, the
                        // first peice of data is the command, the next set is command specific.

                        // Break apart the request to find out what is being sent.
                        // Request, ID, and MessageBody are common
                        sDataArray = sData.Split('\n');
                        // Split returns at least one element, so an empty request yields the
                        // command "", which matches no branch and is skipped.
                        if (sDataArray != null && sDataArray.Length != 0)
                        {
                            sCommand = translateReceive(sDataArray[0]);
                            // For START only the command word is logged, which keeps its fields,
                            // the password among them, out of the log; other requests are logged
                            // whole with LF shown as <LF>.
                            Log.log("Received message from PC: " + (sCommand.Equals("START", StringComparison.CurrentCultureIgnoreCase) ? sCommand : sData.Replace("\n", "<LF>")));

                            // Command fields begin at index 1, and each branch advances nIndex as
                            // it reads.
                            nIndex = 1;
                            // Commands are compared case-insensitively, so "quit" also ends the
                            // session.
                            if (sCommand.Equals("QUIT", StringComparison.CurrentCultureIgnoreCase))
                            {
                                Log.log("Quitting");
                                bContinue = false;
                            }
                            // Start a new clients based on the number we are told to start
                            else if (sCommand.Equals("START", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // For example, "START\n7\nbob\npw\nsrv\nhost\n5222\nres" creates a
                                // client with id "7" on port 5222; a non-numeric port field throws
                                // just as too few fields do.
                                client = new Program();
                                // START field order: id, user, password, server, host, port,
                                // resource. Too few fields throws, and the outer catch ends the
                                // session.
                                sId = translateReceive(sDataArray[nIndex++]);
                                
                                client.PipeMode = true;
                                client.User = translateReceive(sDataArray[nIndex++]);
                                client.Password = translateReceive(sDataArray[nIndex++]);
                                client.Server = translateReceive(sDataArray[nIndex++]);
                                client.Host = translateReceive(sDataArray[nIndex++]);
                                client.Port = Convert.ToInt32(translateReceive(sDataArray[nIndex++]));
                                client.Resource = translateReceive(sDataArray[nIndex++]);

                                // Start a new client, Initialize() registers call back functions for CLXPPC
                                client.Initialize();
                                // Connect runs before the client is added to ClientMap, so
                                // messages that arrive meanwhile wait in its list and go out on
                                // the first pass after it is added.
                                client.Connect();
                                // The child copies the host's window class, so the notice from
                                // MessageListThread goes to the same window.
                                client.WindowClass = WindowClass;
                                
                                // Store the client information in the map so we know it must process every command
                                // Key is device id, value is Client object.
                                lock (ClientMap)
                                {
                                    // Dictionary.Add throws on a duplicate id; the outer catch
                                    // then ends the whole session and disconnects every client.
                                    ClientMap.Add(sId, client);
                                }

                                Log.log("Starting new client for user: " + client.User + " (ID=" + sId + ") (Resource=" + client.Resource + ")");
                            }
                            // Stop a new clients based on the number we are told to start
                            else if (sCommand.Equals("STOP", StringComparison.CurrentCultureIgnoreCase))
                            {
                                sId = translateReceive(sDataArray[nIndex++]);
                                // TryGetValue sets client to null when the id is missing, so a
                                // client left from an earlier command is not reused.
                                ClientMap.TryGetValue(sId, out client);
                                if (client != null)
                                {
                                    Log.log("Stopping client: " + client.User);
                                    // Messages still queued for this client are dropped when it
                                    // leaves the map.
                                    client.Disconnect();
                                    lock (ClientMap)
                                    {
                                        ClientMap.Remove(sId);
                                    }
                                }
                                else
                                {
                                    Log.log("Unabled to find client for the specified id to stop (" + sId + ")");
                                }
                            }
                            // Start a new clients based on the number we are told to start
                            else if (sCommand.Equals("SEND", StringComparison.CurrentCultureIgnoreCase))
                            {
                                sId = translateReceive(sDataArray[nIndex++]);
                                ClientMap.TryGetValue(sId, out client);
                                if (client != null)
                                {
                                    // To and body are taken as received, without translateReceive,
                                    // unlike the id.
                                    client.LastTo = sDataArray[nIndex++];
                                    client.LastBody = sDataArray[nIndex++];

                                    Log.log("Sending message to " + client.LastTo + ": " + client.LastBody);
                                    if (client.Client.IsAuthenticated)
                                    {
                                        client.LastMessageFailed = false;
                                        client.Client.Message(client.LastTo, client.LastBody);
                                    }
                                    else
                                    {
                                        Log.log("Send failed, queueing message for next connect");
                                        // A second SEND before authentication overwrites LastTo
                                        // and LastBody and calls Connect again, so only the latest
                                        // message is resent.
                                        client.LastMessageFailed = true;
                                        client.Connect();
                                    }
                                }
                                else
                                {
                                    Log.log("Failed to find user id to send message to (ID=" + sId + ")");
                                }
                            }
                            else if (sCommand.Equals("LOG", StringComparison.CurrentCultureIgnoreCase))
                            {
                                Log.log("LOG command received, checking log status");
                                // Re-reads the registry value, so file logging can be switched on
                                // or off without restarting.
                                Log.Initialize();
                                Log.log("LOG command received, logging is now " + Log.Enabled.ToString());
                            }
                        }
                    }
                    else
                    {
                        // CL has closed its end of the pipe (or it failed): the session ends as on QUIT
                        bContinue = false;
                    }

                    // Sleep a bit
                    Thread.Sleep(100);
                } // End while(...)
            }
            catch (Exception ex)
            {
                // Any exception from a branch, such as too few fields, a bad port or a duplicate
                // id, lands here and leads to the same shutdown as QUIT.
                Console.WriteLine("RunPipeLoop() exception: " + ex.ToString());
                Log.log("RunPipeLoop()", ex);
            }

            // However the loop ended, stop any threads that might be running first
            Stopping = true;
            // Waits for the message thread to see Stopping, which can take up to its one-second
            // sleep, so it is not writing when the pipes are closed.
            pipeMsgThread.Join();

            // Close any clients
            CloseClients();

            // Shutdown the pipe
            PipeHelper.Close();
            PipeHelper = null;

            Log.log("RunPipeLoop() END");
        }


        /// <summary>
        /// Background thread that runs in PipeMode to send messages to OS language's callback
        /// that we have them.
        /// </summary>
        protected void MessageListThread()
        {
            int iCountKeys = 0;
            int iIndex = 0;
            Program client = null;
            int iCountMessages = 0;
            int iMessageIndex = 0;
            string sId = null;
            bool bMessages = false;
            
            Log.log("MessageListThread() Running in background to send messages");

            try
            {
                while (Stopping != true)
                {
                    // Per pass clear some things
                    bMessages = false;

                    // Loop over all the clients. The map is locked for the pass, so START and STOP
                    // wait until it is done.
                    lock (ClientMap)
                    {
                        // Keys are walked by position with ElementAt; holding the map lock keeps
                        // their count and order fixed for the whole pass.
                        iCountKeys = ClientMap.Keys.Count;
                        for (iIndex = 0; iIndex < iCountKeys; iIndex++)
                        {
                            sId = ClientMap.Keys.ElementAt(iIndex);
                            client = ClientMap[sId];
                            string MessageString;

                            lock (client.MessagesList)
                            {
                                iCountMessages = client.MessagesList.Count;
                                for (iMessageIndex = 0; iMessageIndex < iCountMessages; iMessageIndex++)
                                {
                                    // RECEIVE<LF><ID><LF><FROM|BODY>
                                    MessageString = translateSend("RECEIVE") + "\n" + translateSend(sId) + "\n" + client.MessagesList[iMessageIndex];
                                    // For example, id "7" with queued entry "x@y\na\rb" becomes
                                    // "RECEIVE\n7\nx@y\na\rb".
                                    Log.log("Received message: " + MessageString.Replace("\n", "<LF>"));
                                    // WriteString begins an asynchronous write and returns at
                                    // once, and its result is not checked here.
                                    PipeHelper.WriteString(MessageString);
                                }

                                // Indicate we found at least 1 message
                                if (iCountMessages > 0)
                                {
                                    bMessages = true;
                                }

                                // Clearing under the same lock drops nothing new, because
                                // Client_OnMessage cannot add until the lock is released.
                                client.MessagesList.Clear();
                            }
                        }
                    }

                    // Tell CL there were some messages
                    if (bMessages)
                    {
                        // client is the last one visited in the pass, so one window notice covers
                        // all clients; it carries the host's window class and the default message
                        // and parameters.
                        client.SendWindowMessage();
                    }

                    // Sleep a bit
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // An exception ends this thread for the rest of the session; the Join in
                // RunPipeLoop still returns because the thread has finished.
                Console.WriteLine("MessageListThread() exception: " + ex.ToString());
                Log.log("MessageListThread()", ex);
            }

            Log.log("MessageListThread() Finishing thread");
        }

        /// <summary>
        /// Called only after MessageListThread has been joined, so it disconnects each client and
        /// empties the map without taking the lock.
        /// </summary>
        protected void CloseClients()
        {
            int iCountKeys = 0;
            int iIndex = 0;
            string sId = null;

            iCountKeys = ClientMap.Keys.Count;
            for (iIndex = 0; iIndex < iCountKeys; iIndex++)
            {
                sId = ClientMap.Keys.ElementAt(iIndex);
                ClientMap[sId].Disconnect();
            }

            ClientMap.Clear();
        }
    }
}
