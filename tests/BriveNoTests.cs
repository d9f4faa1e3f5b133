// What BriveNo does for CL, each run as CL runs it: BriveNo.exe as a child process under
// Mono, against Debian's prosody on 127.0.0.1, with this test playing CL's side of the pipes.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using jabber.client;
using Xunit;

namespace XMPPHelper.Tests
{
    /// <summary>
    /// prosody started from the repo's prosody/prosody.cfg.lua, with a folder (also its HOME) and
    /// the accounts alice and bob of its own; with a self-signed certificate it offers STARTTLS.
    /// </summary>
    public class Prosody : IDisposable
    {
        /// <summary>
        /// Unique per instance, so parallel or repeated runs never share data; it is the working
        /// directory and HOME of every process Info starts, several tests also hand it to BriveNo
        /// as HOME, and Dispose deletes it with everything inside.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "brivenotest-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        readonly bool selfSigned;
        Process server;

        /// <summary>
        /// The fixture's default server: port 15222, no certificate. xunit builds one instance for
        /// the whole BriveNoTests class, so every test shares these accounts and this port.
        /// </summary>
        public Prosody() : this(15222, false)
        {
        }

        /// <summary>
        /// The folder must exist before any Run, since Info makes it the working directory; the
        /// accounts are registered before the server starts.
        /// </summary>
        internal Prosody(int port, bool selfSigned)
        {
            Port = port;
            this.selfSigned = selfSigned;
            Directory.CreateDirectory(Folder);
            if (selfSigned)
            {
                // Writes key.pem and cert.pem into Folder (the working directory), with an
                // unencrypted key and the name localhost, the server name Account passes.
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout key.pem -out cert.pem");
            }
            // Run with Info's environment, the same one the server itself is started with.
            Run("prosodyctl", "--config " + Config() + " register alice localhost alicepw");
            Run("prosodyctl", "--config " + Config() + " register bob localhost bobpw");
            Start();
        }

        public string Account(string user, string password)
        {
            return "-User=" + user + " -Password=" + password + " -Server=localhost -Host=127.0.0.1 -Port=" + Port;
        }

        /// <summary>
        /// Blocks until the tool ends; a non-zero exit code fails the calling test or the fixture's
        /// construction.
        /// </summary>
        public void Run(string file, string arguments)
        {
            using (Process process = Process.Start(Info(file, arguments)))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Same folder and port, so the accounts survive while every open client connection is cut.
        /// </summary>
        public void Restart()
        {
            server.Kill();
            server.WaitForExit();
            Start();
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Returns once the port accepts a TCP connection: up to 100 tries 100 ms apart, about 10
        /// seconds, before giving up.
        /// </summary>
        void Start()
        {
            server = Process.Start(Info("prosody", "--config " + Config()));
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                try
                {
                    // The connection is only a probe and is closed at once.
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                }
            }
            throw new TimeoutException("prosody did not start");
        }

        /// <summary>
        /// Climbs from the test binaries' folder until it finds prosody/prosody.cfg.lua.
        /// </summary>
        static string Config()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "prosody", "prosody.cfg.lua")))
            {
                // The trailing slash must go first: GetDirectoryName of "a/b/" returns "a/b", and
                // the loop would never climb.
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return Path.Combine(folder, "prosody", "prosody.cfg.lua");
        }

        /// <summary>
        /// Passes the folder, port and, for a self-signed server, the certificate files to prosody
        /// and its tools through environment variables.
        /// </summary>
        ProcessStartInfo Info(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = Folder };
            info.EnvironmentVariables["HOME"] = Folder;
            info.EnvironmentVariables["PROSODY_DATA"] = Folder;
            info.EnvironmentVariables["PROSODY_PORT"] = Port.ToString();
            if (selfSigned)
            {
                info.EnvironmentVariables["PROSODY_CERT"] = Path.Combine(Folder, "cert.pem");
                info.EnvironmentVariables["PROSODY_KEY"] = Path.Combine(Folder, "key.pem");
            }
            return info;
        }
    }

    /// <summary>
    /// BriveNo.exe run under Mono with a HOME (and so a registry) of the test's own.
    /// </summary>
    class BriveNo : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Appended from the process's output thread and read from the test thread, hence every
        /// access locks it.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();

        /// <summary>
        /// Only standard output is captured; HOME decides where Mono keeps BriveNo's registry, so
        /// tests sharing a home share its settings.
        /// </summary>
        public BriveNo(string home, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BriveNo.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["HOME"] = home;
            process = Process.Start(info);
            // Attached before BeginOutputReadLine so no line is missed; the final null at end of
            // stream adds only an empty line.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>
        /// Waits until the output holds text the given number of times. BriveNo prints each
        /// event twice: its handler writes it, and Log echoes it to the console.
        /// </summary>
        public bool WaitFor(string text, int times = 1)
        {
            // Up to 300 polls 100 ms apart, about 30 seconds.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                string now = Output;
                // Counts non-overlapping occurrences by the length removing them saves: "ab" in
                // "abxab" gives (5 - 1) / 2 = 2.
                if ((now.Length - now.Replace(text, "").Length) / text.Length >= times)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits at most 20 seconds; the second, untimed WaitForExit also waits for the redirected
        /// output to be drained, so Output is complete afterwards.
        /// </summary>
        public bool Exited()
        {
            bool exited = process.WaitForExit(20000);
            if (exited)
            {
                process.WaitForExit();
            }
            return exited;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
    }

    /// <summary>
    /// CL's side of BriveNo -PipeMode's pipes, in PipeHelper's frame.
    /// </summary>
    class PipeCL : IDisposable
    {
        /// <summary>
        /// The same names and directions as stubs/CL uses.
        /// </summary>
        readonly NamedPipeClientStream requests = new NamedPipeClientStream(".", "clxpipe_cl_to_xmpp", PipeDirection.Out);
        readonly NamedPipeClientStream packets = new NamedPipeClientStream(".", "clxpipe_xmpp_to_cl", PipeDirection.In);

        /// <summary>
        /// Each Connect gives up after 20 seconds, throwing and failing the test if BriveNo never
        /// opens its pipe; requests is opened first, as stubs/CL does.
        /// </summary>
        public PipeCL()
        {
            requests.Connect(20000);
            packets.Connect(20000);
        }

        /// <summary>
        /// Frames one request: two 32-bit lengths, the first counting the second, then the UTF-16LE
        /// text; "QUIT" goes out as 12, 8 and 8 bytes of text.
        /// </summary>
        public void Send(string request)
        {
            byte[] data = Encoding.Unicode.GetBytes(request);
            requests.Write(BitConverter.GetBytes(data.Length + 4), 0, 4);
            requests.Write(BitConverter.GetBytes(data.Length), 0, 4);
            requests.Write(data, 0, data.Length);
            requests.Flush();
        }

        /// <summary>
        /// Reads on a task so a silent BriveNo fails the test after 30 seconds instead of hanging
        /// it; of the 8-byte header only the second length, at offset 4, sizes the text.
        /// </summary>
        public string Read()
        {
            Task<string> read = Task.Run(() =>
            {
                byte[] data = ReadBytes(BitConverter.ToInt32(ReadBytes(8), 4));
                return Encoding.Unicode.GetString(data);
            });
            Assert.True(read.Wait(30000), "no packet from BriveNo");
            return read.Result;
        }

        /// <summary>
        /// Pipe reads may return fewer bytes than asked, so it loops; a read of 0 means BriveNo
        /// closed the pipe, and that assertion surfaces through the task in Read.
        /// </summary>
        byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            for (int got = 0, read; got < count; got += read)
            {
                Assert.True((read = packets.Read(buffer, got, count - got)) > 0, "pipe closed");
            }
            return buffer;
        }

        public void Dispose()
        {
            requests.Dispose();
            packets.Dispose();
        }
    }

    /// <summary>
    /// All tests share one prosody, so they use only its two accounts and must leave it running.
    /// </summary>
    public class BriveNoTests : IClassFixture<Prosody>
    {
        readonly Prosody server;

        public BriveNoTests(Prosody server)
        {
            this.server = server;
        }

        [Fact]
        public void EmptyPasswordPrintsUsage()
        {
            // An empty password must end BriveNo with its usage text before any connection
            // attempt.
            using (BriveNo helper = new BriveNo(server.Folder, server.Account("alice", "")))
            {
                Assert.True(helper.Exited(), helper.Output);
                Assert.Contains("Usage:", helper.Output);
                Assert.DoesNotContain("Connecting", helper.Output);
            }
        }

        [Fact]
        public void DirectModeSignsInAndPrintsIncomingMessage()
        {
            using (BriveNo helper = new BriveNo(server.Folder, server.Account("alice", "alicepw")))
            {
                Assert.True(helper.WaitFor("OnAuthenticate()"), helper.Output);

                // bob signs in with the resource "tests", which is why the sender alice sees is
                // bob@localhost/tests.
                JabberClient bob = new JabberClient { NetworkHost = "127.0.0.1", Server = "localhost", User = "bob", Password = "bobpw", Port = server.Port, Resource = "tests" };
                ManualResetEvent signedIn = new ManualResetEvent(false);
                bob.OnAuthenticate += sender => signedIn.Set();
                bob.Connect();
                // Login may follow Connect at once: the client signs in when the stream is ready.
                bob.Login();
                Assert.True(signedIn.WaitOne(20000));
                // The text carries < and &, so the expected output checks it survives XML escaping
                // unchanged.
                bob.Message("alice@localhost", "hello <alice> & co");
                bob.Close();

                Assert.True(helper.WaitFor("OnMessage() bob@localhost/tests: hello <alice> & co"), helper.Output);
                // No CL window runs here: the notification is dropped, and the client stays signed in.
                Assert.True(helper.WaitFor("Failed to find CL window"), helper.Output);
                Assert.DoesNotContain("OnError()", helper.Output);
            }
        }

        [Fact]
        public void WrongPasswordGivesAuthError()
        {
            using (BriveNo helper = new BriveNo(server.Folder, server.Account("alice", "wrong")))
            {
                Assert.True(helper.WaitFor("OnAuthError()"), helper.Output);
                Assert.DoesNotContain("OnAuthenticate()", helper.Output);
            }
        }

        [Fact]
        public void PipeSessionStartsSendsReceivesStopsAndQuits()
        {
            // Stands in for CL's window: named by the window class under the temp folder, it gets
            // one line per message posted to the window.
            string window = Path.Combine(Path.GetTempPath(), "BriveNoTestWindow");
            File.WriteAllText(window, "");
            try
            {
                using (BriveNo helper = new BriveNo(server.Folder, "-PipeMode -WindowClass=BriveNoTestWindow"))
                using (PipeCL cl = new PipeCL())
                {
                    // Fields after START, in the order of stubs/CL's example: id, user, password,
                    // server name, network host, port, resource.
                    cl.Send("START\n1\nalice\nalicepw\nlocalhost\n127.0.0.1\n" + server.Port + "\nhome");
                    cl.Send("START\n2\nbob\nbobpw\nlocalhost\n127.0.0.1\n" + server.Port + "\nwork");
                    // Two sessions, each authentication printed twice, give four.
                    Assert.True(helper.WaitFor("OnAuthenticate()", 4), helper.Output);

                    // A line break in the body reaches CL as CR, LF being the field separator.
                    cl.Send("SEND\n2\nalice@localhost\nfirst\rline");
                    Assert.Equal("RECEIVE\n1\nbob@localhost/work\nfirst\rline", cl.Read());
                    // prosody's bounce from an unknown address has no body: nothing goes to CL.
                    cl.Send("SEND\n2\nnobody@localhost\nbounced");
                    // The bounce is still logged, though it has no body to forward.
                    Assert.True(helper.WaitFor("OnMessage() nobody@localhost"), helper.Output);
                    cl.Send("SEND\n2\nalice@localhost\nsecond");
                    Assert.Equal("RECEIVE\n1\nbob@localhost/work\nsecond", cl.Read());
                    // Two forwarded messages; the window file must then hold one line for each.
                    Assert.True(helper.WaitFor("Sending message to CL window", 2), helper.Output);
                    Assert.Equal(new[] { "32772 0 0", "32772 0 0" }, File.ReadAllLines(window));

                    // No session has id 9, so the request is only logged.
                    cl.Send("SEND\n9\nalice@localhost\nlost");
                    Assert.True(helper.WaitFor("Failed to find user id to send message to (ID=9)"), helper.Output);
                    cl.Send("STOP\n1");
                    // One disconnect, printed twice.
                    Assert.True(helper.WaitFor("OnDisconnect()", 2), helper.Output);
                    cl.Send("QUIT");
                    Assert.True(helper.Exited(), helper.Output);
                    Assert.Contains("BriveNo EXIT", helper.Output);
                    Assert.DoesNotContain("OnError()", helper.Output);
                }
            }
            finally
            {
                File.Delete(window);
            }
        }

        [Fact]
        public void PipeSessionEndsWhenCLClosesItsPipesOrSendsAMalformedStart()
        {
            // Disposing PipeCL closes both pipes, which alone must make BriveNo exit.
            using (BriveNo helper = new BriveNo(server.Folder, "-PipeMode"))
            {
                using (PipeCL cl = new PipeCL())
                {
                    cl.Send("START\n1\nalice\nalicepw\nlocalhost\n127.0.0.1\n" + server.Port + "\nhome");
                    Assert.True(helper.WaitFor("OnAuthenticate()", 2), helper.Output);
                }
                Assert.True(helper.Exited(), helper.Output);
            }
            using (BriveNo helper = new BriveNo(server.Folder, "-PipeMode"))
            using (PipeCL cl = new PipeCL())
            {
                // A START cut short after the user must also end the process.
                cl.Send("START\n1\nalice");
                Assert.True(helper.Exited(), helper.Output);
            }
        }

        [Fact]
        public void PipeSendReconnectsAfterServerRestart()
        {
            using (BriveNo helper = new BriveNo(server.Folder, "-PipeMode"))
            using (PipeCL cl = new PipeCL())
            {
                cl.Send("START\n1\nalice\nalicepw\nlocalhost\n127.0.0.1\n" + server.Port + "\nhome");
                Assert.True(helper.WaitFor("OnAuthenticate()", 2), helper.Output);
                // Cuts alice's connection; BriveNo reports it and must reconnect by itself when
                // the next SEND arrives.
                server.Restart();
                Assert.True(helper.WaitFor("OnDisconnect()", 2), helper.Output);

                // alice writes to herself, so the reply's sender carries her own resource, home.
                cl.Send("SEND\n1\nalice@localhost\nafter restart");
                Assert.Equal("RECEIVE\n1\nalice@localhost/home\nafter restart", cl.Read());
                cl.Send("QUIT");
                Assert.True(helper.Exited(), helper.Output);
            }
        }

        [Fact]
        public void LogCommandTurnsFileLoggingOnFromPPCLog()
        {
            // A home of its own keeps this registry value away from the other tests.
            string home = Path.Combine(server.Folder, "loghome");
            Directory.CreateDirectory(home);
            using (BriveNo helper = new BriveNo(home, "-PipeMode"))
            using (PipeCL cl = new PipeCL())
            {
                // Mono's file-based registry for the current user; written only after BriveNo has
                // started, so the value must be read when LOG arrives.
                string key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "bradavex");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"PPCLog\" type=\"string\">" + home + "</value></values>");
                cl.Send("LOG");
                cl.Send("QUIT");
                Assert.True(helper.Exited(), helper.Output);
            }
            // The log file is created in the folder PPCLog names.
            string log = File.ReadAllText(Path.Combine(home, "BriveNoLog.txt"));
            Assert.Contains("logging is now True", log);
            Assert.Contains("BriveNo EXIT", log);
        }

        [Fact]
        public void CertificateWithErrorsIsRejectedAndTrustedOneAccepted()
        {
            // A second server on its own port, next to the fixture's, offering STARTTLS with the
            // fresh self-signed certificate.
            using (Prosody tls = new Prosody(15223, true))
            {
                using (BriveNo helper = new BriveNo(tls.Folder, tls.Account("alice", "alicepw")))
                {
                    Assert.True(helper.WaitFor("OnDisconnect()"), helper.Output);
                    Assert.Contains("OnInvalidCertificate()", helper.Output);
                    Assert.DoesNotContain("OnAuthenticate()", helper.Output);
                }

                // Adds cert.pem to Mono's trust store under tls.Folder, which is HOME for
                // cert-sync and for the next BriveNo, so the same certificate is now accepted.
                tls.Run("cert-sync", "--user cert.pem");
                using (BriveNo helper = new BriveNo(tls.Folder, tls.Account("alice", "alicepw")))
                {
                    Assert.True(helper.WaitFor("OnAuthenticate()"), helper.Output);
                    Assert.DoesNotContain("OnInvalidCertificate()", helper.Output);
                }
            }
        }
    }
}
