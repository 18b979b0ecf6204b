/*
 * Runs pos_interface.exe as a separate Mono process inside its own temporary folder and talks to
 * it over loopback TCP. Records are pipe-separated and framed by STX and ETX. The tests check the
 * replies and the files the program leaves behind: the pos.txt log, posting files under external/
 * and the rewritten pos.cfg. The constructor builds the folders, picks a free port and writes the
 * config and the accounts file. Start launches every process with SATIN_HOME set, Connect retries
 * until the server listens, and Dispose closes clients, kills processes and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace pos_interface.Tests
{
    /// <summary>
    /// Runs a copy of pos_interface.exe under Mono, beside its own pos.cfg and external/ folder,
    /// with SATIN_HOME pointing at a folder whose external/satin-accounts.txt holds two guests.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string STX = "\u0002", ETX = "\u0003";
        /// <summary>
        /// A unique folder per instance keeps each test's files and config apart.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pos-test-" + Guid.NewGuid().ToString("N"));
        readonly string app, home;
        readonly int port;
        readonly List<Process> started = new List<Process>();
        readonly List<TcpClient> clients = new List<TcpClient>();

        public ProgramTests()
        {
            app = Path.Combine(dir, "app");
            home = Path.Combine(dir, "home");
            Directory.CreateDirectory(Path.Combine(app, "external"));
            Directory.CreateDirectory(Path.Combine(home, "external"));
            // The executable is taken from the folder the test assembly was loaded from.
            File.Copy(Path.Combine(Path.GetDirectoryName(new Uri(typeof(ProgramTests).Assembly.CodeBase).LocalPath), "pos_interface.exe"), Path.Combine(app, "pos_interface.exe"));

            // Port 0 lets the OS choose a free port. The probe is stopped again so the program can
            // bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Starting the counter at 000041 makes the first posting serial 000042.
            File.WriteAllText(Path.Combine(app, "pos.cfg"), "port=" + port + "\ncounter=000041\n");
            File.WriteAllText(Path.Combine(home, "external", "satin-accounts.txt"),
                "room=101|account number=A1001|guest name=John Smith|\nroom=102|account number=A1002|guest name=Mary Jones|\n");
        }

        public void Dispose()
        {
            foreach (TcpClient c in clients)
                c.Close();
            foreach (Process p in started)
                if (!p.HasExited)
                    p.Kill();
            // A folder still in use is left behind instead of failing the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        Process Start(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = app,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all makes Mono resolve file paths case-insensitively and with either
            // separator.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["SATIN_HOME"] = home;
            Process p = Process.Start(info);
            started.Add(p);
            // Standard error is drained asynchronously, so a full pipe cannot stall the child.
            p.ErrorDataReceived += delegate { };
            p.BeginErrorReadLine();
            return p;
        }

        string Run(string args)
        {
            Process p = Start("mono", "pos_interface.exe " + args);
            // ReadToEnd returns only once the process closes its output, normally at exit.
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(30000));
            return output;
        }

        void StartConsole()
        {
            Process p = Start("mono", "pos_interface.exe -c");
            // Console-mode output is drained but never inspected.
            p.OutputDataReceived += delegate { };
            p.BeginOutputReadLine();
        }

        // connects once the server listens, and returns the link start it sends
        TcpClient Connect(out string linkStart)
        {
            for (int tries = 0; ; tries++)
            {
                TcpClient c = new TcpClient();
                try
                {
                    c.Connect(IPAddress.Loopback, port);
                    // With this timeout, a reply that never comes surfaces as an IOException,
                    // which Read turns into "".
                    c.ReceiveTimeout = 10000;
                    clients.Add(c);
                    linkStart = Read(c);
                    return c;
                }
                catch (SocketException)
                {
                    c.Close();
                    // After about 100 failed attempts 200 ms apart, roughly 20 seconds, the last
                    // SocketException is rethrown.
                    if (tries > 100)
                        throw;
                    Thread.Sleep(200);
                }
            }
        }

        TcpClient Connect()
        {
            string linkStart;
            return Connect(out linkStart);
        }

        // what the server sends next; empty once it has closed the connection
        static string Read(TcpClient c)
        {
            byte[] bytes = new byte[1024];
            try
            {
                // One Read returns whatever has arrived, up to 1024 bytes, so a reply may come
                // split or merged with the next one. A closed connection gives 0 bytes and
                // therefore "".
                int n = c.GetStream().Read(bytes, 0, bytes.Length);
                return Encoding.ASCII.GetString(bytes, 0, n);
            }
            catch (IOException)
            {
                return "";
            }
        }

        static string Send(TcpClient c, string record)
        {
            byte[] msg = Encoding.ASCII.GetBytes(STX + record + ETX);
            c.GetStream().Write(msg, 0, msg.Length);
            return Read(c);
        }

        string Log()
        {
            return File.ReadAllText(Path.Combine(app, "pos.txt"));
        }

        [Fact]
        public void ConsoleServerServesTwoClientsAtOnceAndLogsItsVersion()
        {
            StartConsole();
            TcpClient first = Connect(), second = Connect();

            // Answering the second client before the first shows both connections are served at
            // the same time, not in turn.
            Assert.StartsWith(STX + "LA|", Send(second, "LS|"));
            Assert.StartsWith(STX + "LA|", Send(first, "LS|"));
            // The expected version comes from the Library assembly, whose G.getAssemblyVersion
            // builds the same "Version " prefix.
            Assert.Contains("Version " + typeof(Library.G).Assembly.GetName().Version, Log());
            Assert.Contains("Waiting for a connection on port [" + port + "]", Log());
        }

        [Fact]
        public void LinkStartCarriesTodayAndLinkRecordsAreAnsweredAfterAHeartbeat()
        {
            StartConsole();
            string linkStart;
            TcpClient c = Connect(out linkStart);
            // The link start arrives without STX/ETX framing and carries today's date as yyMMdd.
            Assert.Matches("^LS\\|DA" + DateTime.Now.ToString("yyMMdd") + "\\|TI\\d{6}\\|$", linkStart);

            foreach (string record in new[] { "LS", "LA", "LR", "LD" })
            {
                // An ENQ byte precedes each record as a heartbeat. The pause lets the server
                // handle it before the record arrives.
                c.GetStream().WriteByte(0x05);
                Thread.Sleep(300);
                // The reply carries digits only and does not have to echo the DA/TI values that
                // were sent.
                Assert.Matches("^" + STX + "LA\\|DA\\d{6}\\|TI\\d{6}\\|" + ETX + "$", Send(c, record + "|DA261213|TI101010|"));
            }
        }

        [Fact]
        public void RoomInquiryAnswersTheGuestOrAnInvalidRoom()
        {
            StartConsole();
            TcpClient c = Connect();

            // The ID, WS and SO fields of the inquiry are echoed in both kinds of answer, and
            // PI101 matches the room number.
            Assert.Equal(STX + "PL|ID1|WS2|SO3|RN101|G#A1001|GNJohn Smith|" + ETX, Send(c, "PR|PI101|ID1|WS2|SO3|"));
            Assert.Equal(STX + "PA|ID1|ASNG|CTINVALID ROOM|" + ETX, Send(c, "PR|PI999|ID1|"));

            // two records in one read: the invalid room answer carries nothing of the link answer before it
            string both = Send(c, "LS|" + ETX + STX + "PR|PI999|");
            // Splitting two complete replies on ETX gives three pieces. Fewer means the second
            // reply has not arrived yet.
            if (both.Split('\u0003').Length < 3)
                both += Read(c);
            // The second answer must start right after the first reply's ETX and carry no fields
            // from it.
            Assert.EndsWith(ETX + STX + "PA|ASNG|CTINVALID ROOM|" + ETX, both);
        }

        [Fact]
        public void GuestInquiryMatchesPartOfTheNameCaseBlind()
        {
            StartConsole();
            TcpClient c = Connect();

            // "jON" appears only in "Jones", ignoring case; John Smith does not contain it.
            Assert.Equal(STX + "PL|RN102|G#A1002|GNMary Jones|" + ETX, Send(c, "PR|PIjON|"));
            Assert.Equal(STX + "PA|ASNG|CTINVALID ROOM|" + ETX, Send(c, "PR|PIBrown|"));
        }

        [Fact]
        public void PostingWritesOneFilePerChargeAndCountsTheSerialOn()
        {
            StartConsole();
            TcpClient c = Connect();

            // Each S field becomes one posting. T1 150 is added to S1 1000, giving 1150, written
            // as 11.50. S3 500 is written as 5.00, and DA/TI are rewritten as yyyy-MM-dd and
            // hh:mm:ss.
            Assert.Equal(STX + "PA|ASOK|RN101|G#A1001|SO3|DA261213|TI101500|" + ETX,
                Send(c, "PR|RN101|G#A1001|SO3|C#77|DA261213|TI101500|S11000|T1150|S3500|"));

            Assert.Equal("type=posting|serial number=000042|room=101|account number=A1001|sales outlet=3|item code=S1|amount=11.50|check number=77|date=2026-12-13|time=10:15:00|",
                File.ReadAllText(Path.Combine(app, "external", "POS000042.txt")).TrimEnd());
            Assert.Equal("type=posting|serial number=000043|room=101|account number=A1001|sales outlet=3|item code=S3|amount=5.00|check number=77|date=2026-12-13|time=10:15:00|",
                File.ReadAllText(Path.Combine(app, "external", "POS000043.txt")).TrimEnd());
            // Exactly two files, so the T field produces no posting of its own.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(app, "external")).Length);
            // Two postings move the counter from 000041 to 000043, and rewriting the config keeps
            // the port line.
            Assert.Contains("counter=000043", File.ReadAllLines(Path.Combine(app, "pos.cfg")));
            Assert.Contains("port=" + port, File.ReadAllLines(Path.Combine(app, "pos.cfg")));
        }

        [Fact]
        public void UnknownRecordIsAnsweredAsUnknownCommand()
        {
            StartConsole();
            Assert.Equal(STX + "PA|ASUR|CTUNKNOWN COMMAND|" + ETX, Send(Connect(), "XY|DA261213|"));
        }

        [Fact]
        public void MissingAccountsFileIsAnsweredAsServerErrorAndClosesTheConnection()
        {
            // The accounts file is removed before the server starts, so the first inquiry fails to
            // read it.
            File.Delete(Path.Combine(home, "external", "satin-accounts.txt"));
            StartConsole();
            TcpClient c = Connect();

            Assert.Equal(STX + "PA|ASUR|CTSERVER ERROR|" + ETX, Send(c, "PR|PI101|"));
            // An empty read means the server closed the connection after the error answer.
            Assert.Equal("", Read(c));
            Assert.Contains("Error reading pos accounts file", Log());
        }

        [Fact]
        public void ServiceRunsTheServerAndStopsOnTerm()
        {
            string lockFile = Path.Combine(dir, "pos.lock");
            // -l names the lock file that receives the service's process id and -d sets its
            // working directory. The launcher itself exits once the service is running.
            Start("mono-service", "-l:" + lockFile + " -d:" + app + " pos_interface.exe").WaitForExit(30000);

            // Connect retries until the service listens, proving the server started.
            Connect().Close();
            Process service = Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim()));
            started.Add(service);
            // kill without a signal option sends SIGTERM.
            Start("kill", service.Id.ToString()).WaitForExit(10000);

            // mono-service removes its lock file once the service has stopped
            for (int tries = 0; File.Exists(lockFile) && tries < 100; tries++)
                Thread.Sleep(200);
            Assert.False(File.Exists(lockFile));
            // Once the service has stopped, nothing listens on the port, so connecting fails.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }

        [Fact]
        public void TaskSwitchReportsTheServiceIsNotRunning()
        {
            // No service is running in this test, so both spellings of the switch report that.
            Assert.Contains("Service is not running", Run("-t"));
            Assert.Contains("Service is not running", Run("--task"));
        }

        [Fact]
        public void OtherSwitchPrintsTheUsage()
        {
            Assert.Contains("-c, --console   : runs the server in console mode", Run("--help"));
            // Combining -c with -t is not accepted and prints the usage text.
            Assert.Contains("Available command line arguments:", Run("-c -t"));
        }
    }
}
