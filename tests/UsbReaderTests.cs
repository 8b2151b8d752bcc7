/*
 * Drives DesktopService reader operations end to end over a pseudo-terminal pair made by socat.
 * The service opens the reader link, and either a mono-run device program or a hand-written byte
 * stream answers on the device link. Each test calls Start inside Run, which creates the folder,
 * waits for socat's link, optionally launches the device and waits for its banner, points
 * Settings.Instance.UsbReaderPorts at the reader link and starts the service. Device stdout
 * gathers in deviceOutput so WaitForDevice can poll it. Dispose stops the service, kills both
 * processes and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralnono.Desktop.Application;
using Ralnono.Desktop.Interface;
using Ralnono.Desktop.Models;
using Ralnono.Desktop.Service;
using Xunit;

namespace Ralnono.Desktop.Tests
{
    /// <summary>
    /// The card-reader jobs through the service class, against the U-Prox stand-in on a socat pty
    /// pair (model 612, engineer access code 12345).
    /// </summary>
    public class UsbReaderTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so every test gets its own folder and link
        /// paths.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "ralnono-pty-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The output-reading thread appends here while WaitForDevice reads, so both take this
        /// lock.
        /// </summary>
        readonly StringBuilder deviceOutput = new StringBuilder();
        Process socat, device;
        DesktopService service;

        DesktopService Start(bool withDevice = true)
        {
            Directory.CreateDirectory(folder);
            // With raw and echo=0, bytes pass through unchanged and are not echoed back to the
            // writer.
            socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0}/device pty,raw,echo=0,link={0}/reader", folder)) { UseShellExecute = false });
            // This wait has no timeout, so the test hangs if socat never creates the link.
            while (!File.Exists(folder + "/reader"))
            {
                Thread.Sleep(50);
            }
            if (withDevice)
            {
                // VersionAndQuantity expects this version and serial back, and
                // SettingNeedsAuthorization accepts this access code.
                device = Process.Start(new ProcessStartInfo("mono", "UProxDevice.exe " + folder + "/device 612 1.05 0A:1B:2C:3D:4E:5F 12345")
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                device.OutputDataReceived += (sender, e) => { lock (deviceOutput) deviceOutput.AppendLine(e.Data); };
                device.BeginOutputReadLine();
                // The result is ignored, so after about ten seconds without the banner Start goes
                // on anyway.
                WaitForDevice("U-Prox stand-in on");
            }
            // Settings.Instance is shared state, so the port list is replaced before each service
            // is built and started.
            Settings.Instance.UsbReaderPorts = new[] { folder + "/reader" };
            service = new DesktopService();
            service.Start();
            return service;
        }

        /// <summary>
        /// Runs a test on a pool thread, as WCF calls the service: the reader blocks on its own
        /// awaits, which xunit's scheduler would never get to run.
        /// </summary>
        static void Run(Action test)
        {
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // assertion failures show unchanged.
            Task.Run(test).GetAwaiter().GetResult();
        }

        bool WaitForDevice(string text)
        {
            // The loop makes at most 100 checks with 100 ms sleeps between them, roughly ten
            // seconds in all.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                lock (deviceOutput)
                {
                    if (deviceOutput.ToString().Contains(text))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void Dispose()
        {
            // The service and device may be null when a test never called Start or ran without the
            // device.
            service?.Stop();
            device?.Kill();
            if (socat != null)
            {
                socat.Kill();
                // The folder only exists once Start has run, and Start also launches socat.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void VersionAndQuantity()
        {
            Run(() =>
            {
                Start();
                // One configured port with a reader answering on it counts as one reader.
                Assert.Equal(1u, service.GetQuantity(new GetQuantityRequest()).Quantity);
                var version = service.GetVersion(new GetVersionRequest());
                Assert.Equal(new[] { "U-Prox Mini MF BLE", "0A:1B:2C:3D:4E:5F", "1.05" }, new[] { version.Model, version.Serial, version.Version });
                Assert.Equal(0x2c, service.GetCapabilities(new GetCapabilitiesRequest()).HardwareSupportedTypes);
            });
        }

        [Fact]
        public void IdentifiersComeInOrderOnce()
        {
            Run(() =>
            {
                Start();
                // A triple-size Mifare UID, ten bytes: its first eight are kept.
                device.StandardInput.WriteLine("06 0102030405060708090A");
                device.StandardInput.WriteLine("06 04A1B2C3D4E5F6");
                device.StandardInput.WriteLine("01 0012345678");
                device.StandardInput.Flush();
                var identifiers = new string[0];
                // Identifiers may come back over several calls, so batches are joined. Polling
                // stops at three identifiers or after 50 tries.
                for (int i = 0; i < 50 && identifiers.Length < 3; i++, Thread.Sleep(100))
                {
                    identifiers = identifiers.Concat(service.GetIdentifiers(new GetIdentifiersRequest { OutputAs = "{0:L}" }).Identifiers).ToArray();
                }
                // The identifiers come back in the order they were written to the device.
                Assert.Equal(new[] { "mifare[02030405060708] 006,01800", "mifare[04a1b2c3d4e5f6] 212,58870", "em-marine[0012] 052,22136" }, identifiers);
                // A second call returns nothing, so each identifier is handed out only once.
                Assert.Empty(service.GetIdentifiers(new GetIdentifiersRequest()).Identifiers);
            });
        }

        [Fact]
        public void SettingNeedsAuthorization()
        {
            Run(() =>
            {
                Start();
                var set = new SetFacilityCodeRequest { FacilityCode = 7 };
                // The reader's write reply: data reply, write reply, the property, AccessDenied.
                Assert.Contains("InvalidReaderResponse: 08 08 09 00", Assert.Throws<Error>(() => service.SetFacilityCode(set)).Message);
                // A wrong code is refused, and the reply shows only the property byte changed from
                // the set attempt.
                Assert.Contains("08 08 0A 00", Assert.Throws<Error>(() => service.Authorization(new AuthorizationRequest { AccessCode = 54321 })).Message);
                // After the right code, both following writes succeed, so authorization holds
                // across later calls.
                service.Authorization(new AuthorizationRequest { AccessCode = 12345 });
                service.SetFacilityCode(set);
                Assert.Equal(7, service.GetFacilityCode(new GetFacilityCodeRequest()).FacilityCode);
                service.SetOutputInterface(new SetOutputInterfaceRequest { OutputInterface = 2 });
                Assert.Equal(2, service.GetOutputInterface(new GetOutputInterfaceRequest()).OutputInterface);
            });
        }

        /// <summary>
        /// A reader that answers the type request six times over: 126 bytes at once, more than
        /// the receive buffer holds.
        /// </summary>
        [Fact]
        public void RepliesThatArriveTogether()
        {
            Run(() =>
            {
                // Stands in for the device by hand: it waits for the link, opens it with one-byte
                // buffers, and reads a single byte so that any request triggers the burst.
                // Returning the streams keeps them open until the assertion has run.
                var reader = Task.Run(() =>
                {
                    while (!File.Exists(folder + "/device"))
                    {
                        Thread.Sleep(50);
                    }
                    var input = new FileStream(folder + "/device", FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                    var output = new FileStream(folder + "/device", FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                    input.ReadByte();
                    byte[] typeReply = { 0x04, 0x64, 0x02, 1, 5, 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F };
                    // Six framed copies are laid end to end into one array and written in a single
                    // call.
                    byte[] replies = Enumerable.Repeat(new UsbReaderMini.PacketC0(new UsbReaderMini.UtilsC0(), typeReply).raw(), 6).SelectMany(raw => raw).ToArray();
                    output.Write(replies, 0, replies.Length);
                    output.Flush();
                    return new[] { input, output };
                });
                Start(withDevice: false);
                // Despite the surplus replies, the service still counts exactly one reader.
                Assert.Equal(1u, service.GetQuantity(new GetQuantityRequest()).Quantity);
                // Result also waits for the writer task before the streams are disposed.
                Array.ForEach(reader.Result, stream => stream.Dispose());
            });
        }

        [Fact]
        public void OperationsWithNoReaderCommandAreNotSupported()
        {
            // This service is never started and no port is set, yet every call must still fail
            // with NotSupported. Dispose finds nothing to clean up.
            var service = new DesktopService();
            var calls = new Action[]
            {
                () => service.EraseMifareID(new EraseMifareIDRequest()),
                () => service.SecureMifareIDs(new SecureMifareIDsRequest()),
                () => service.SecureMifarePlusIDs(new SecureMifarePlusIDsRequest()),
                () => service.GetEncryptedMifareID(new GetEncryptedMifareIDRequest()),
                () => service.GetIdentifierInfo(new GetIdentifierInfoRequest()),
            };
            Assert.All(calls, call => Assert.Equal("NotSupported", Assert.Throws<Error>(call).Message));
        }

        [Fact]
        public void FirmwareGoesInThreeChunks()
        {
            Run(() =>
            {
                Start();
                // The byte cast wraps, so values 256 to 299 become 0 to 43.
                service.UploadFirmware(new UploadFirmwareRequest { Firmware = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray() });
                // UploadFirmware returns nothing to check, so the device's own log line confirms
                // the size and chunk count.
                Assert.True(WaitForDevice("file received: 300 bytes in 3 chunks"));
            });
        }

        [Fact]
        public void PortWithoutReader()
        {
            Run(() =>
            {
                Start(withDevice: false);
                // Nothing answers on the device link, so no reader is counted and GetVersion fails
                // with ReaderNotFound.
                Assert.Equal(0u, service.GetQuantity(new GetQuantityRequest()).Quantity);
                Assert.Equal("ReaderNotFound", Assert.Throws<Error>(() => service.GetVersion(new GetVersionRequest())).Message);
            });
        }
    }
}
