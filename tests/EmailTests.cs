/*
 * Checks the email server settings and the mailing of remote identifiers through DesktopService.
 * The constructor keeps the text of Settings.xml from the folder of the assembly that defines
 * Settings, and Dispose writes it back. This matters because SetEmailServer changes that file, as
 * the Settings.Load check shows. RemoteIdentifierIsMailed runs Python's smtpd DebuggingServer on a
 * free loopback port and looks for the mail in what it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ralnono.Desktop.Application;
using Ralnono.Desktop.Interface;
using Ralnono.Desktop.Models;
using Ralnono.Desktop.Service;
using Xunit;

namespace Ralnono.Desktop.Tests
{
    /// <summary>
    /// The email server jobs through the service class; the settings file is put back afterwards.
    /// </summary>
    public class EmailTests : IDisposable
    {
        readonly string settingsFile = Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), "Settings.xml");
        readonly string settings;
        readonly DesktopService service = new DesktopService();

        public EmailTests()
        {
            settings = File.ReadAllText(settingsFile);
        }

        public void Dispose()
        {
            File.WriteAllText(settingsFile, settings);
        }

        static SetEmailServerRequest Server(int port)
        {
            return new SetEmailServerRequest { Host = "127.0.0.1", Port = port, From = "desk@example.org", UserName = "", Password = "" };
        }

        [Fact]
        public void EmailServerIsKept()
        {
            service.SetEmailServer(Server(2525));
            var server = service.GetEmailServer(new GetEmailServerRequest());
            Assert.Equal(new object[] { "127.0.0.1", 2525, "desk@example.org" }, new object[] { server.Host, server.Port, server.From });
            Assert.Equal(2525, Settings.Load().EmailServerPort);
        }

        [Fact]
        public void RemoteIdentifierIsMailed()
        {
            // Binding port 0 lets the system pick a free port. Stopping the listener releases it
            // for smtpd.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var output = new StringBuilder();
            // The -u flag keeps Python's output unbuffered, so each line arrives as printed. The
            // DebuggingServer prints each message it receives instead of delivering it.
            var smtpd = Process.Start(new ProcessStartInfo("python3", "-u -m smtpd -n -c DebuggingServer 127.0.0.1:" + port) { UseShellExecute = false, RedirectStandardOutput = true });
            smtpd.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            smtpd.BeginOutputReadLine();
            try
            {
                service.SetEmailServer(Server(port));
                // Retries every 100 ms while smtpd is starting. Attempts 0 to 49 are caught, and a
                // failure on attempt 50 propagates.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        service.IssueRemoteIdentifier(new IssueRemoteIdentifierRequest { Email = "guest@example.org", Identifier = "Mifare[04A1B2C3D4E5F6] 212,58870" });
                        break;
                    }
                    catch (Exception) when (attempt < 50)
                    {
                        Thread.Sleep(100);
                    }
                }
                // Waits up to 5 s for the END MESSAGE line that the DebuggingServer prints after a
                // message.
                for (int i = 0; i < 50 && !output.ToString().Contains("END MESSAGE"); i++)
                {
                    Thread.Sleep(100);
                }
                // OutputDataReceived appends on another thread, so the builder is read under the
                // same lock.
                lock (output)
                {
                    Assert.Contains("To: guest@example.org", output.ToString());
                    Assert.Contains("Mifare[04A1B2C3D4E5F6] 212,58870", output.ToString());
                }
            }
            finally
            {
                // Killing smtpd in finally ends the process even when the test fails.
                smtpd.Kill();
            }
        }

        [Fact]
        public void NoServerGivesNotSupported()
        {
            Settings.Instance.EmailServerHost = "";
            var request = new IssueRemoteIdentifierRequest { Email = "guest@example.org", Identifier = "X" };
            // An empty host makes IssueRemoteIdentifier throw an Error whose message is
            // NotSupported.
            Assert.Equal("NotSupported", Assert.Throws<Error>(() => service.IssueRemoteIdentifier(request)).Message);
        }
    }
}
