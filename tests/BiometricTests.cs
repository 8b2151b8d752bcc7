/*
 * Runs GetBiometricIdentifiers of DesktopService on the Anviz, BioSmart and MA300 paths. Most
 * tests poll the service the way a client does, through Collect, then check the size of the
 * template and its quality and bitmaps. Settings.Instance is shared by every test, and the tests
 * run one at a time. Each test gets its own service, built after the ZKTeco address is cleared,
 * and stopped on Dispose. Two tests drive a reader class directly, and one swaps UBio.Methods for
 * a scanner whose match levels are fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Anviz;
using BiometricIdentification;
using Ralnono.Desktop.Application;
using Ralnono.Desktop.Interface;
using Ralnono.Desktop.Service;
using Xunit;

namespace Ralnono.Desktop.Tests
{
    /// <summary>
    /// GetBiometricIdentifiers through the service class, on the native SDK stand-ins and the
    /// terminal stand-in.
    /// </summary>
    public class BiometricTests : IDisposable
    {
        readonly DesktopService service;
        /// <summary>
        /// Each distinct RegistrationStatus in the order it was seen, kept across Collect calls
        /// within one test.
        /// </summary>
        readonly List<string> statuses = new List<string>();

        /// <summary>
        /// The MA300 tests set the address again after the service is built and before they poll.
        /// </summary>
        public BiometricTests()
        {
            Settings.Instance.ZKTecoReaderAddress = "";
            service = new DesktopService();
        }

        public void Dispose()
        {
            service.Stop();
        }

        /// <summary>
        /// With identification true the request asks for a single identification scan instead of an
        /// enrolment.
        /// </summary>
        static GetBiometricIdentifiersRequest Request(string type, bool identification = false)
        {
            return new GetBiometricIdentifiersRequest { BiometricType = type, BiometricIdentificationMode = identification };
        }

        /// <summary>
        /// Calls as a client does, until an identifier that fits comes; keeps each new status.
        /// </summary>
        BiometricIdentifier Collect(GetBiometricIdentifiersRequest request, Func<BiometricIdentifier, bool> fits)
        {
            // Polls every 100 ms for up to 40 s and returns the first identifier that the fits
            // predicate accepts.
            for (var end = DateTime.Now.AddSeconds(40); DateTime.Now < end; Thread.Sleep(100))
            {
                var response = service.GetBiometricIdentifiers(request);
                // A status is added only when it differs from the last one, so repeated polls in
                // one state count once. For example, polls giving A, A, B, B, A leave A, B, A.
                if (statuses.LastOrDefault() != response.RegistrationStatus)
                {
                    statuses.Add(response.RegistrationStatus);
                }
                var identifier = response.Identifiers.FirstOrDefault(fits);
                if (identifier != null)
                {
                    return identifier;
                }
            }
            // Forty seconds passed and no response held an identifier that fits.
            throw new TimeoutException();
        }

        /// <summary>
        /// The description text is what the service returns as RegistrationStatus, so expected
        /// states are compared in this form.
        /// </summary>
        static string Status(FingerprintRegistrationProgress.State state)
        {
            return FingerprintRegistrationProgress.FingerprintRegistrationStatusDescriptions[state];
        }

        [Fact]
        public void AnvizEnrolment()
        {
            // An identifier with at least one bitmap comes from the Anviz enrolment.
            var identifier = Collect(Request("FingerPrint"), i => i.Bitmaps?.Length > 0);
            var states = new[] { FingerprintRegistrationProgress.State.WaitingFingerFirstTime, FingerprintRegistrationProgress.State.WaitingRemoveFinger,
                FingerprintRegistrationProgress.State.WaitingFingerAgain, FingerprintRegistrationProgress.State.WaitingRemoveFinger,
                FingerprintRegistrationProgress.State.WaitingFingerLastTime, FingerprintRegistrationProgress.State.WaitingRemoveFinger };
            // Skip(1) drops the status seen before enrolment began. The next six must be the three
            // place-finger and remove-finger prompts, in order.
            Assert.Equal(states.Select(Status), statuses.Skip(1).Take(6));
            // After the enrolment, a request for another type still reports Success as its status.
            Assert.Equal(Status(FingerprintRegistrationProgress.State.Success), service.GetBiometricIdentifiers(Request("PalmVein")).RegistrationStatus);
            // The quality ends in 5, as the 35 of the levelled-scanner test does.
            Assert.Equal(5, identifier.Quality % 10);
            Assert.Equal(6, identifier.Bitmaps.Length);
            // Each bitmap decodes to data that starts with "BM", the BMP file signature.
            Assert.All(identifier.Bitmaps, bitmap => Assert.Equal("BM", Encoding.ASCII.GetString(Convert.FromBase64String(bitmap), 0, 2)));
            Assert.Equal(256, Convert.FromBase64String(identifier.Data).Length);
        }

        [Fact]
        public void AnvizEnrolsForAnOwnerThatTakesNoProgress()
        {
            // The reader is driven without the service, so no progress receiver is attached.
            var anviz = new UsbFingerPrintReader();
            BiometricIdentifier identifier = null;
            anviz.OnFingerPrintAcquired += acquired => identifier = acquired;
            Assert.True(anviz.Start());
            // Waits up to 40 s for the acquired event to set identifier.
            for (var end = DateTime.Now.AddSeconds(40); identifier == null && DateTime.Now < end; Thread.Sleep(100))
            {
            }
            anviz.Stop();
            // If no identifier came, the null-conditional gives null, and the check fails instead
            // of throwing NullReferenceException.
            Assert.Equal(6, identifier?.Bitmaps.Length);
        }

        [Fact]
        public void AnvizIdentificationScansOnce()
        {
            // Anviz identifiers carry a bitmap array, empty in identification mode. BioSmart and
            // MA300 ones leave Bitmaps null.
            var identifier = Collect(Request("FingerPrint", identification: true), i => i.Bitmaps != null);
            Assert.Empty(identifier.Bitmaps);
            Assert.Equal(0, identifier.Quality);
            Assert.Equal(256, Convert.FromBase64String(identifier.Data).Length);
        }

        [Fact]
        public void BioSmartFingerPrint()
        {
            // A null bitmap array selects the BioSmart fingerprint, whose template is 384 bytes.
            var identifier = Collect(Request("FingerPrint"), i => i.Bitmaps == null);
            Assert.Equal(384, Convert.FromBase64String(identifier.Data).Length);
            Assert.InRange(identifier.Quality, 1, 100);
        }

        [Fact]
        public void BioSmartPalmVein()
        {
            // The request names FingerPrint but lists PalmVein in BiometricTypes. The first
            // identifier to arrive must be a PalmVein template of 1024 bytes.
            var identifier = Collect(new GetBiometricIdentifiersRequest { BiometricType = "FingerPrint", BiometricTypes = new[] { "PalmVein" } }, i => true);
            Assert.Equal("PalmVein", identifier.BiometricType);
            Assert.Equal(1024, Convert.FromBase64String(identifier.Data).Length);
        }

        [Fact]
        public void MA300QualityIsTheLowestScore()
        {
            // The address is set after the service was built and before polling starts.
            Settings.Instance.ZKTecoReaderAddress = "127.0.0.1";
            var scores = new List<int>();
            // The event's delegate is an embedded interop type, which this assembly cannot name.
            var featureEvent = typeof(zkemkeeper.CZKEM).GetEvent("OnFingerFeature");
            // Binds List<int>.Add as the handler, so scores collects every feature score the
            // terminal raises, three per enrolment.
            featureEvent.AddEventHandler(service.ma300.axCZKEM1, Delegate.CreateDelegate(featureEvent.EventHandlerType, scores, "Add"));
            // The 512-byte template tells the MA300 identifier apart from the 384-byte BioSmart
            // one, which has no bitmaps either.
            var identifier = Collect(Request("FingerPrint"), i => i.Bitmaps == null && Convert.FromBase64String(i.Data).Length == 512);
            // The quality is the lowest score of the first enrolment's three presses. For example,
            // scores 72, 55 and 90 give 55.
            Assert.Equal(scores.Take(3).Min(), identifier.Quality);
        }

        [Fact]
        public void MA300TimeoutGivesEmptyData()
        {
            Settings.Instance.ZKTecoReaderAddress = "127.0.0.1";
            var ma300 = new ZKTeco.MA300();
            // A terminal whose enrolment events never reach the reader.
            ma300.axCZKEM1 = new zkemkeeper.CZKEM();
            BiometricIdentifier identifier = null;
            ma300.OnFingerPrintAcquired += acquired => identifier = acquired;
            Assert.True(ma300.Start());
            // Twenty-one seconds must cover the reader's enrolment timeout.
            Thread.Sleep(21000);
            // A timed-out enrolment still reports an identifier, with empty Data. A null
            // identifier fails this check too.
            Assert.Equal("", identifier?.Data);
            ma300.Stop();
        }

        /// <summary>
        /// Scans marked 1, 2, 3 whose pairs 0-1, 1-2, 2-0 match at levels 7, 3 and 8.
        /// </summary>
        class LevelledScanner : UBio.IAvzScannerMethods
        {
            /// <summary>
            /// Indexed by the first feature's mark minus 1: mark 1 matches up to level 7, mark 2 up
            /// to 3, mark 3 up to 8.
            /// </summary>
            readonly ushort[] levels = { 7, 3, 8 };
            ushort status;
            byte scans;

            public void AvzCloseDevice(short uDeviceID) { }
            public void AvzCloseLED(short uDeviceID) { }
            public ushort AvzFindDevice(byte[] pDeviceName) { return 1; }
            public uint AvzOpenDevice(short uDeviceID, uint hWnd) { return 0; }
            public uint AvzOpenLED(short uDeviceID) { return 0; }
            public ushort AvzSaveHueBMPFile(string pName, byte[] praw) { return 0; }
            public ushort AvzSaveClrBMPFile(string pName, byte[] praw) { return 0; }

            public void AvzGetImage(short uDeviceID, byte[] pImage, ref ushort uStatus)
            {
                // The status alternates between 1 and 0, so every other call shows a finger and
                // the calls between show it removed. A finger's image is marked with the next scan
                // number (1, 2, 3), and a removal is marked 0.
                uStatus = status ^= 1;
                pImage[0] = uStatus == 1 ? ++scans : (byte)0;
            }

            public int AvzProcess(byte[] pimagein, byte[] feature, byte[] pimagebin, byte bthin, byte bdrawfea, ushort uRate)
            {
                // The feature carries the scan's mark, so packing and matching can be traced to a
                // scan.
                feature[0] = pimagein[0];
                return 0;
            }

            public ushort AvzPackFeature(byte[] pFeature1, byte[] pFeature2, byte[] pFeatureBuf)
            {
                // Packing keeps both marks in order and reports two bytes.
                pFeatureBuf[0] = pFeature1[0];
                pFeatureBuf[1] = pFeature2[0];
                return 2;
            }

            public int AvzUnpackFeature(byte[] pFeatureBuf, byte[] pFeature1, byte[] pFeature2)
            {
                pFeature1[0] = pFeatureBuf[0];
                pFeature2[0] = pFeatureBuf[1];
                return 4;
            }

            public int AvzMatch(byte[] pFeature1, byte[] pFeature2, ushort level, ushort rotate)
            {
                // Zero means a match: the requested level must not exceed the first feature's
                // level. For example, mark 1 at level 5 gives 0, and at level 8 gives 1.
                return level <= levels[pFeature1[0] - 1] ? 0 : 1;
            }
        }

        [Fact]
        public void AnvizPacksTheTwoScansOtherThanTheWorst()
        {
            var methods = UBio.Methods;
            // UBio.Methods is static, so the original methods are restored in finally even when an
            // assertion fails.
            UBio.Methods = new LevelledScanner();
            try
            {
                var identifier = Collect(Request("FingerPrint"), i => i.Bitmaps?.Length > 0);
                // Pair 2-0 matches at the highest level, 8, so marks 3 and 1 are packed in that
                // order and scan 2 is left out. The data is two bytes, the length AvzPackFeature
                // returns.
                Assert.Equal(new byte[] { 3, 1 }, Convert.FromBase64String(identifier.Data));
                Assert.Equal(35, identifier.Quality);
                // Packed into 512 bytes, it unpacks to the first of the two.
                var packed = new byte[512];
                Convert.FromBase64String(identifier.Data).CopyTo(packed, 0);
                // The unpacked feature is 256 bytes: mark 3, taken from byte 0, followed by 255
                // zeros.
                Assert.Equal(new byte[] { 3 }.Concat(new byte[255]), UBio.GetUnpackedFeature(packed));
            }
            finally
            {
                // The service's Anviz reader, which was scanning through LevelledScanner, is
                // stopped before the original methods are put back.
                service.anviz.Stop();
                UBio.Methods = methods;
            }
        }
    }
}
