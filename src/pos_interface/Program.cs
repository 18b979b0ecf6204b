/*
 * Runs a TCP listener, either as a Windows service or in the console, that exchanges
 * pipe-delimited records with a point-of-sale client. Main acts on one command-line switch to
 * install, uninstall, start, stop, query or run the server in the foreground, and runs the service
 * when started with no switch and no interactive user. TCPServer accepts clients and gives each
 * one its own thread running the connection handler. The handler sends a greeting, then loops: it
 * reads a message, reloads the account list from a text file, and splits the message into
 * commands. It answers link messages, looks up guests by room number or name, and writes each
 * charge as a posting file. The threads share the static pleaseStop flag, the accounts list
 * (reloaded under accountsLock) and the g instance that the write helper uses.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.IO;

namespace pos_interface
{
    class Program : ServiceBase
    {
        /// <summary>
        /// The status helpers look the service up by this name, so it has to match the ServiceName
        /// set in the constructor and the one the installer class registers.
        /// </summary>
        static string serviceName = "Satin Pos";

        // thread to start the conversation interface.
        Thread run = null;
        

        static int Main(string[] args)
        {
            // Set up before the switch is read, because every branch below, including service
            // mode, calls g.WriteLog.
            g = new Library.G("pos", "pos.txt", Library.G.getExecutablePath());

            ServiceController serviceController = null;

            // create satin source for event log if doesn't exist
            if (!EventLog.SourceExists("Satin"))
                EventLog.CreateEventSource("Satin", "Application");

            // Prints only the exception message to the console; in service mode there is no
            // console, so that output is not seen.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomainUnhandledException);

            // If running automatically
            if (!Environment.UserInteractive && args.Length == 0)
            {
                // Reached when the service control manager launches the executable: the session is
                // not interactive and no arguments are given.
                EventLog.WriteEntry("Satin", "Satin Interface Starting", EventLogEntryType.Information, 0);

                // ServiceBase.Run blocks until the service stops, so the return that follows runs
                // only at shutdown.
                ServiceBase.Run(new Program());
                return 0;
            }

            // Exactly one switch is accepted; no switch in an interactive session, or more than
            // one switch, prints the usage and exits with 0.
            if (args.Length != 1)
            {
                // Print the usage
                PrintUsage();
                return 0;
            }

            // Each switch has a short and a long form that share one case.
            switch (args[0])
            {
                case "-i":
                case "--install":
                    // InstallHelper runs the RunInstaller-marked installer classes in this
                    // assembly, which register the service with the system.
                    ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                    g.WriteLog("Service Installed");


                    // After installing, a running instance is stopped and then started again.
                    // getService returns null when no service with the name exists, and in that
                    // case nothing is started.
                    serviceController = getService();
                    if (serviceController != null)
                    {
                        if (serviceController.Status == ServiceControllerStatus.Running)
                        {
                            serviceController.Stop();
                            g.WriteLog("Service Stopping");

                            try
                            {
                                // WaitForStatus throws if the service has not stopped within 5
                                // seconds. The process then exits with -1 and does not start the
                                // service again.
                                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
                            }
                            catch
                            {
                                return -1;
                            }
                        }

                        // The switch itself is passed as the start arguments, but OnStart does not
                        // read them.
                        serviceController.Start(args);
                        g.WriteLog("Service Starting");
                    }

                    break;
                case "-u":
                case "--uninstall":
                    // The "/u" flag makes InstallHelper run the installers' uninstall step instead
                    // of install.
                    ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                    g.WriteLog("Service Uninstalled");
                    break;
                case "-r":
                case "--run":
                    // Starts the service without checking its current state first.
                    serviceController = getService();
                    if (serviceController != null)
                    {
                        serviceController.Start(args);
                        g.WriteLog("Service Starting");
                    }
                    else
                        g.WriteLog("Service does not exist");

                    break;
                case "-s":
                case "--stop":
                    // A stopped or missing service is not an error here; the program still exits
                    // with 0 unless the 5-second wait below times out.
                    serviceController = getService();
                    if (serviceController != null)
                    {
                        if (serviceController.Status == ServiceControllerStatus.Running)
                        {
                            serviceController.Stop();
                            g.WriteLog("Service Stopping");

                            try
                            {
                                // A timeout makes WaitForStatus throw, which turns into exit code
                                // -1.
                                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
                            }
                            catch
                            {
                                return -1;
                            }
                        }

                    }
                    else
                        g.WriteLog("Service does not exist");

                    return 0;

                case "-c":
                case "--console":
                    // Runs the listener on the calling thread, so the console blocks until the
                    // accept loop ends.
                    ConsoleMode();
                    break;

                case "-t":
                case "--task":
                    // The result goes through g.WriteLog, not to the console.
                    if (IsServiceRunning())
                        g.WriteLog("Service is running");
                    else
                        g.WriteLog("Service is not running");
                    break;


                default:
                    // Print the usage
                    PrintUsage();
                    break;
            }

            return 0;
        }


        /// <summary>
        /// This instance is the one handed to ServiceBase.Run. Its ServiceName must equal the
        /// installer's ServiceName so that the service control manager can match them.
        /// </summary>
        public Program()
        {
            this.ServiceName = "Satin Pos";
        }
        private static ServiceController getService()
        {
            // Scans every installed service and returns the first whose ServiceName matches
            // exactly; returns null if there is none.
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if(service.ServiceName == "Satin Pos")
                {
                    return service;
                }
            }

            return null;
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Satin Pos";
        }

        /// <summary>
        /// Start and End let a caller drive the same start and stop callbacks that the service
        /// control manager uses.
        /// </summary>
        public void Start()
        {
            OnStart(new string[] { });
        }

        public void End()
        {
            OnStop();
        }


        protected override void OnStart(string[] args)
        {
            // The listener runs on its own thread because OnStart has to return promptly to the
            // service control manager.
            run = new Thread(TCPServer);
            run.Start();
        }
        protected override void OnStop()
        {
            // The flag is static and is never set back to false. The accept loop checks it only
            // after AcceptTcpClient returns, so the Abort call is what ends a thread blocked
            // waiting for a client.
            pleaseStop = true;
            run.Abort();
        }



        /// <summary>
        /// Shared by the service callbacks and the accept loop.
        /// </summary>
        static bool pleaseStop = false; 
        /// <summary>
        /// Replaced by a newly loaded list each time any connection receives a message; each entry
        /// maps field names such as "room" to their values.
        /// </summary>
        static List<Dictionary<string, string>> accounts = new List<Dictionary<string, string>>();
        /// <summary>
        /// Held only while the accounts file is copied and parsed, so that two connections never do
        /// this at the same time.
        /// </summary>
        static object accountsLock = new object();

        #region Service Control Functions
        /// <summary>
        /// Checks installation state of the service
        /// </summary>
        /// <returns>true if installed</returns>
        static bool IsServiceInstalled()
        {
            // Building a ServiceController does not check that the service exists. Reading Status
            // does, and throws InvalidOperationException when no service has this name, so any
            // exception is read as "not installed".
            using (ServiceController serviceController = new ServiceController(serviceName))
            {
                try
                {
                    // If accessing the Status property throws an exception, 
                    // assume the service is not installed. Otherwise return true.
                    ServiceControllerStatus status = serviceController.Status;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Checks running state of the service
        /// </summary>
        /// <returns>true if running, false if not</returns>
        static bool IsServiceRunning()
        {
            using (ServiceController serviceController = new ServiceController(serviceName))
            {
                if (!IsServiceInstalled())
                    return false;

                // Reads Status from the controller created here, after the existence check that
                // uses its own controller.
                return (serviceController.Status == ServiceControllerStatus.Running);
            }
        }

        /// <summary>
        /// Waits until the service status changes from pending to either started or stopped state
        /// </summary>
        /// <param name="serviceController">service controller</param>
        /// <param name="newStatus">status to exit on</param>
        static void WaitForStatusChange(ServiceController serviceController, ServiceControllerStatus newStatus)
        {
            // Polls every 500 ms for up to 60 tries, about 30 seconds, and prints a dot per try.
            // Refresh is needed because Status is cached until it is refreshed.
            int retries = 0;
            while(serviceController.Status != newStatus && retries < 60)
            {
                Thread.Sleep(500);
                serviceController.Refresh();
                retries++;
                Console.Write(".");
            }
            Console.WriteLine("");
            // Checked once more after the loop, so reaching the status on the last try still
            // counts as success.
            if (serviceController.Status != newStatus)
            {
                throw new InvalidOperationException("Failed to change status of service");
            }
        }

        #endregion


        /// <summary>
        /// Runs the tcp server in console mode
        /// </summary>
        static void ConsoleMode()
        {
            TCPServer();
        }

        /// <summary>
        /// Prints the usage help message
        /// </summary>
        static void PrintUsage()
        {
            Console.WriteLine("Available command line arguments:");
            Console.WriteLine("     -i, --install   : installs the service");
            Console.WriteLine("     -u, --uninstall : uninstalls the service");
            Console.WriteLine("     -r, --run       : runs the service");
            Console.WriteLine("     -s, --stop      : stops the service");
            Console.WriteLine("     -c, --console   : runs the server in console mode");
            Console.WriteLine("     -t, --task      : checks if service is running");
        }


        static void PrintHeader()
        {
            Console.WriteLine("==========================================");
            Console.WriteLine("   Satin Interface Service");
            Console.WriteLine("==========================================");
            Console.WriteLine("");
        }

        static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine(((Exception)e.ExceptionObject).Message);
        }

        
        
        static Library.G g = null;
        /// <summary>
        /// All progress and error text from the server and connection threads passes through here
        /// to g.WriteLog.
        /// </summary>
        static void write(string message)
        {
            g.WriteLog(message);
        }

        static void TCPServer()
        {
            TcpListener server = null;
            // Creates a new g instance, replacing the one Main created, before the port is read.
            g = new Library.G("pos", "pos.txt", Library.G.getExecutablePath());

            // The port comes from the "port" setting with 5100 as the default. A value that is not
            // a number makes int.Parse throw before the listener is created.
            int port = int.Parse(g.getConfig("port", "5100"));

            write(Library.G.getAssemblyVersion());

            server = new TcpListener(IPAddress.Any, port);

            // Start listening for client requests.
            server.Start();

            // Enter the listening loop.
            while (!pleaseStop)
            {
                write("Waiting for a connection on port [" + port.ToString() + "]");

                // Blocks until a client connects; pleaseStop is checked only after that.
                TcpClient client = server.AcceptTcpClient();
                write("Connected!");

                // One thread per client, so a slow client does not hold up the accept loop; the
                // thread gets the TcpClient as its object argument.
                Thread t = new Thread(BePozConnection);
                t.Start(client);

            }

            server.Stop();
        }

        /// <summary>
        /// Handles one client until an exception occurs. Every failure, including the peer closing
        /// the connection or a malformed command, ends up in the outer catch, which closes the
        /// client.
        /// </summary>
        static void BePozConnection(object oClient)
        {
            TcpClient client = null;
            try
            {
                client = (TcpClient)oClient;
                Socket sck = client.Client;

                // Receive buffer of 256 bytes; the read loop below uses its length to tell whether
                // more data may follow.
                byte[] bytes = new byte[256];
                // A greeting with the current date as yyMMdd and time as HHmmss is sent once on
                // connect, without the 0x02/0x03 framing used for later replies.
                string data = "LS|DA"+FidelioDate() + "|TI" + FidelioTime() + "|";
                byte[] msg = System.Text.Encoding.ASCII.GetBytes(data);
                sck.Send(msg);
                write("Sent:"+data);


                while (true)
                {
                    // Each pass of this loop reads one message, reloads the accounts, and sends
                    // one reply for each command in the message.
                    data = "";
                    write("bytes waiting: "+sck.Available.ToString());

                    int i = 0;
                    bool reading = true;

                    while (reading)
                    {
                        try
                        {
                            write("waiting "+bytes.Length.ToString());
                            // Receive blocks until at least one byte arrives or the peer closes,
                            // which returns 0.
                            i = sck.Receive(bytes, bytes.Length,SocketFlags.None);

                            write("bytes received: " + i.ToString());
                            data += System.Text.Encoding.ASCII.GetString(bytes, 0, i);
                            write(data);

                            // If it is only a heart beat (i=1) then ignore.
                            if (i == 1 && data.Length == 1)
                                data = "";
                            else
                                if (i < bytes.Length || i == 0)
                            {
                                // Reading stops when a read fills less than the whole 256-byte
                                // buffer, or returns nothing. For example, a 40-byte message ends
                                // the loop after one read, while a full 256-byte read waits for
                                // more. A lone 1-byte read with nothing before it is cleared and
                                // reading goes on.
                                reading = false;
                            }
                            
                        }
                        catch(Exception ex)
                        {
                            // A receive error ends this message with whatever data has arrived so
                            // far, and processing goes on with it.
                            write("Exception:" + ex.Message);
                            // bytes not seen - finish off
                            reading = false;
                        }
                    }


                    if (true)
                    {
                        // here is the whole message
                        write("received: " + data);

                        // A trailing backslash is added when missing, so that the relative
                        // "external" paths below join correctly.
                        string Path = Library.G.getSatinHome(@".\");
                        write("SATIN Path " + Path);
                        if (!Path.EndsWith("\\"))
                            Path += "\\";

                        bool ok = true;
                        string response = "";


                        // need to make copy because it should be locked
                        try
                        {
                            // The accounts file is copied to a .tmp file and parsed from the copy,
                            // so the live file is only held open for the copy.
                            lock (accountsLock)
                            {
                                File.Copy(Path + @"external\satin-accounts.txt", Path + @"external\satin-accounts.tmp", true);
                                accounts = loadAccounts(Path + @"external\satin-accounts.tmp");
                            }
                        }
                        catch (Exception ex)
                        {
                            write("Error reading pos accounts file: " + ex.Message);
                            // If the accounts cannot be read, the client gets a framed error reply
                            // and the connection is closed. The return ends this connection's
                            // thread.
                            response = "PA|ASUR|CTSERVER ERROR|";
                            sck.Send(System.Text.Encoding.ASCII.GetBytes("\u0002" + response + "\u0003"));
                            client.Close();
                            ok = false;
                            return;
                        }

                        if (ok)
                        {
                            // An empty message becomes a single dictionary without an "XX" key, so
                            // the lookup below throws and the outer catch closes the client.
                            List<Dictionary<string, string>> commands = processMessage(data);

                            foreach (Dictionary<string, string> command in commands)
                            {
                                write(command["XX"]);

                                // Link start (LS/LA) and link records (LR/LD) all get the same LA
                                // reply stamped with the current date and time.
                                if (command["XX"] == "LS" || command["XX"] == "LA")
                                {
                                    response = "LA|DA" + FidelioDate() + "|TI" + FidelioTime() + "|";
                                }
                                else if (command["XX"] == "LR" || command["XX"] == "LD")
                                    response = "LA|DA" + FidelioDate() + "|TI" + FidelioTime() + "|";
                                else if (command["XX"] == "PR")
                                {
                                    // A PR that carries PI is a guest inquiry; a PR without PI is
                                    // a charge posting.
                                    if (command.ContainsKey("PI"))
                                    {
                                        // do a room search
                                        string pi = command["PI"];
                                        bool found = false;
                                        response = "";

                                        int rnum = 0;
                                        // A PI that parses as an integer is matched exactly
                                        // against each account's room text; "12" matches room "12"
                                        // but not "012".
                                        if (int.TryParse(pi, out rnum))
                                        {
                                            // if numeric, then treat as room number
                                            write("search for room " + rnum.ToString());

                                            foreach (Dictionary<string, string> d in accounts)
                                            {
                                                // The loop does not stop at a match, so when several
                                                // accounts match, the reply describes the last one
                                                // in file order. An account line with no "room"
                                                // field makes this lookup throw.
                                                if (d["room"] == pi)
                                                {
                                                    found = true;
                                                    response = "RN" + d["room"] + "|G#" + d["account number"] + "|GN" + d["guest name"] + "|";
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // if not numeric, then treat as guest name
                                            foreach (Dictionary<string, string> d in accounts)
                                            {
                                                // The name search is a case-insensitive substring
                                                // match, so "smi" finds "Smith"; the last matching
                                                // account again wins.
                                                if (d["guest name"].ToLower().Contains(pi.ToLower()))
                                                {
                                                    found = true;
                                                    response = "RN" + d["room"] + "|G#" + d["account number"] + "|GN" + d["guest name"] + "|";
                                                }
                                            }
                                        }

                                        if (found)
                                        {
                                            // Each field is put in front of the reply, so adding
                                            // SO, then WS, then ID gives
                                            // "PL|ID..|WS..|SO..|RN..|G#..|GN..|".
                                            if (command.ContainsKey("SO"))
                                                response = "SO" + command["SO"] + "|" + response;
                                            if (command.ContainsKey("WS"))
                                                response = "WS" + command["WS"] + "|" + response;
                                            if (command.ContainsKey("ID"))
                                                response = "ID" + command["ID"] + "|" + response;

                                            response = "PL|" + response;
                                        }
                                        else
                                        {
                                            if (command.ContainsKey("SO"))
                                                response = "SO" + command["SO"] + "|" + response;
                                            if (command.ContainsKey("WS"))
                                                response = "WS" + command["WS"] + "|" + response;
                                            if (command.ContainsKey("ID"))
                                                response = "ID" + command["ID"] + "|" + response;

                                            // A failed search echoes the same ID, WS and SO fields
                                            // and ends with an ASNG status and the text "INVALID
                                            // ROOM".
                                            response = "PA|" + response + "ASNG|CTINVALID ROOM|";
                                        }
                                    }
                                    else
                                    {

                                        // one posting per charge type
                                        for (int i2 = 1; i2 < 10; i2++)
                                        {
                                            // Only charge slots S1 to S9 are checked; each slot
                                            // present produces its own posting file.
                                            if (command.ContainsKey("S" + i2.ToString()))
                                            {
                                                double tax = 0.00;
                                                if (command.ContainsKey("T" + i2.ToString()))
                                                {
                                                    if (!double.TryParse(command["T" + i2.ToString()], out tax))
                                                        tax = 0.00;

                                                    tax = tax / 100.00;
                                                }

                                                // Amounts arrive in hundredths. For S1 "1250" and T1
                                                // "150", tax is 1.50 and total is 12.50 + 1.50 =
                                                // 14.00, written as "amount=14.00". A value that
                                                // does not parse counts as 0.
                                                double total = 0.00;
                                                if (!double.TryParse(command["S" + i2.ToString()], out total))
                                                    total = 0.00;

                                                // S1-S9 with T1-T9
                                                total = (total / 100.00) + tax;

                                                string pos = "type=posting|";
                                                // The returned ID becomes both the serial number
                                                // field and part of the posting file name.
                                                string sn = g.GetID(true);

                                                pos += "serial number=" + sn + "|";
                                                if (command.ContainsKey("RN"))
                                                    pos += "room=" + command["RN"] + "|";
                                                if (command.ContainsKey("G#"))
                                                    pos += "account number=" + command["G#"] + "|";
                                                if (command.ContainsKey("SO"))
                                                    pos += "sales outlet=" + command["SO"] + "|";

                                                // item code fist one on the list
                                                pos += "item code=S" + i2.ToString() + "|";
                                                if (command.ContainsKey("S" + i2.ToString()))
                                                    pos += "amount=" + total.ToString("F2") + "|";

                                                if (command.ContainsKey("C#"))
                                                    pos += "check number=" + command["C#"] + "|";

                                                // DA is read as yyMMdd and becomes
                                                // "date=20yy-MM-dd", and TI as HHmmss becomes
                                                // "time=HH:mm:ss". A value shorter than six
                                                // characters makes Substring throw, and the outer
                                                // catch closes the connection.
                                                if (command.ContainsKey("DA"))
                                                    pos += "date=20" + command["DA"].Substring(0, 2) + "-" + command["DA"].Substring(2, 2) + "-" + command["DA"].Substring(4, 2) + "|";
                                                if (command.ContainsKey("TI"))
                                                    pos += "time=" + command["TI"].Substring(0, 2) + ":" + command["TI"].Substring(2, 2) + ":" + command["TI"].Substring(4, 2) + "|";

                                                write(pos);

                                                // Each posting is written as a single line to its
                                                // own file under the external folder of g.filepath;
                                                // FileMode.Create overwrites an existing file with
                                                // the same name.
                                                StreamWriter w = new StreamWriter(File.Open(g.filepath + @"external\POS" + sn + ".txt", FileMode.Create));
                                                w.WriteLine(pos);
                                                w.Close();
                                            }


                                        }

                                        // The acknowledgement is sent after all slots are written
                                        // and echoes RN, G#, SO, DA and TI when the request
                                        // carried them.
                                        response = "PA|ASOK|";
                                        if (command.ContainsKey("RN"))
                                            response += "RN" + command["RN"] + "|";
                                        if (command.ContainsKey("G#"))
                                            response += "G#" + command["G#"] + "|";
                                        if (command.ContainsKey("SO"))
                                            response += "SO" + command["SO"] + "|";
                                        if (command.ContainsKey("DA"))
                                            response += "DA" + command["DA"] + "|";
                                        if (command.ContainsKey("TI"))
                                            response += "TI" + command["TI"] + "|";
                                    }
                                }
                                else
                                {
                                    // unhandled command
                                    response = "PA|ASUR|CTUNKNOWN COMMAND|";
                                }

                                write("Sent:" + response);
                                // Every reply to a command is wrapped in 0x02 and 0x03 bytes and
                                // encoded as ASCII.
                                msg = System.Text.Encoding.ASCII.GetBytes("\u0002" + response + "\u0003");
                                sck.Send(msg, msg.Length, SocketFlags.None);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the error and closes the client if one was assigned, which ends the thread
                // for this connection.
                write("Error with Connection: " + ex.Message);
                if (client != null)
                    client.Close();
            }
        }

        /// <summary>
        /// Reads the file line by line; each line becomes one dictionary, so a blank line gives an
        /// empty entry.
        /// </summary>
        static List<Dictionary<string, string>> loadAccounts(string Path)
        {
            List<Dictionary<string, string>> accounts = new List<Dictionary<string, string>>();


            StreamReader reader = new StreamReader(File.Open(Path, FileMode.Open));

            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                string[] account = line.Split('|');
                Dictionary<string, string> dict = new Dictionary<string, string>();

                foreach (string field in account)
                {
                    // Only fields of the form name=value with exactly one '=' are kept. A value
                    // that contains '=' is dropped, and a name repeated on one line makes
                    // Dictionary.Add throw.
                    string[] nv = field.Split('=');
                    if(nv.Length == 2)
                        dict.Add(nv[0], nv[1]);
                }

                accounts.Add(dict);
            }


            reader.Close();

            return accounts;

        }

        /// <summary>
        /// Splits a message into commands, each a dictionary holding its two-letter code under "XX"
        /// plus its fields. Each field's first two characters are the key and the rest is the
        /// value.
        /// </summary>
        static List<Dictionary<string, string>> processMessage(string data)
        {
            // split by pipe
            char[] sep = { '|', (char)0x01, (char)0x02, (char)0x03 };
            string[] command = data.Split(sep);

            List<Dictionary<string, string>> commands = new List<Dictionary<string, string>>();
            Dictionary<string, string> d = new Dictionary<string, string>();

            for (int i = 0; i < command.Length; i++)
            {
                // Pieces shorter than two characters, including the empty ones from the
                // separators, are ignored. A key repeated within one command makes Add throw.
                if (command[i].Length > 2)
                    d.Add(command[i].Substring(0, 2), command[i].Substring(2));
                else if (command[i].Length == 2)
                {
                    // A two-character piece starts a new command, and the previous dictionary is
                    // saved only if it holds anything.
                    if (d.Count > 0)
                        commands.Add(d);
                    d = new Dictionary<string, string>();
                    d.Add("XX", command[i]);
                }
            }
            // The last command is saved after the loop. The example above yields one dictionary:
            // XX=PR, PI=12, SO=5.
            commands.Add(d);

            return commands;    // should be a list of dictionaries
        }

        static string FidelioDate()
        {
            // Two-digit year, month and day from local time, the format the DA fields use.
            return DateTime.Now.ToString("yyMMdd");
        }
        static string FidelioTime()
        {
            // 24-hour local time as hour, minute and second, the format the TI fields use.
            return DateTime.Now.ToString("HHmmss");
        }

        /// <summary>
        /// Builds a PR record from whichever of RN, P#, G#, SO, CT, TA, C#, DA and TI the command
        /// carries, writes it to a numbered file, and returns a fixed "PA|ASOK|" reply.
        /// </summary>
        static string decodeMessage(Dictionary<string, string> command)
        {
            // create an interface file here.


            string msg = "PR|";
            if (command.ContainsKey("RN"))
                msg += "RN"+command["RN"] +"|";
            if (command.ContainsKey("P#"))
                msg += "P#" + command["P#"] + "|";

            if (command.ContainsKey("G#"))
                msg += "G#" + command["G#"] + "|";

            if (command.ContainsKey("SO"))
                msg += "SO" + command["SO"] + "|";

            // The CT value is written under the BD key, not CT.
            if (command.ContainsKey("CT"))
                msg += "BD" + command["CT"] + "|";

            if (command.ContainsKey("TA"))
                msg += "TA" + command["TA"] + "|";

            if (command.ContainsKey("C#"))
                msg += "C#" + command["C#"] + "|";

            if (command.ContainsKey("DA"))
                msg += "DA" + command["DA"] + "|";

            if (command.ContainsKey("TI"))
                msg += "TI" + command["TI"] + "|";

            // write to file in correct folder
            int c = int.Parse(g.getConfig("counter", "000000"));
            // The "counter" setting is read, incremented and stored back padded to six digits, so
            // "000041" becomes "000042" and names the file POS000042.txt. A setting that is not a
            // number makes int.Parse throw.
            c++;
            g.setConfigValue("counter", c.ToString("000000"));
            StreamWriter w = new StreamWriter(File.Open(g.filepath + @"external\POS" + c.ToString("000000") + ".txt", FileMode.Create));
            w.WriteLine(msg);
            w.Close();

            // The reply does not depend on what was written; msg is reused to hold it.
            msg = "PA|ASOK|";

            return msg;
        }
    }
}
