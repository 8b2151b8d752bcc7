/*
 * Drives an Anviz USB fingerprint reader through UBio.Methods and reports results as events. Start
 * opens the device through Init and runs Enroll on a background thread. Enroll polls for a finger,
 * turns the scans into features, packs them, raises OnFingerPrintAcquired once and then ends. In
 * registration mode it takes three scans with a removal wait between them and reports each step
 * through OnRegistrationProgress; in identification mode it takes a single scan. Stop sets
 * terminated, joins the thread and closes the device. Image, feature and pack buffers are the
 * static arrays of UBioSdk, so results are copied out before the next native call reuses them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;

namespace Anviz
{
    /// <summary>
    /// Interface class for working wiith Anviz fingerprint reader
    /// </summary>

    class UsbFingerPrintReader
    {
        public delegate void FingerPrintAcquiredDelegate(BiometricIdentification.BiometricIdentifier identifier);
        public delegate void RegistrationProgressDelegate(BiometricIdentification.BiometricRegistrationProgress progress);

        /// <summary>
        /// Chooses a single-scan identification pass instead of three-scan registration. Enroll
        /// reads this field at each step rather than once at Start, so a change takes effect during
        /// a running pass.
        /// </summary>
        public bool IdentificationMode;

        /// <summary>
        /// Both events are raised on the enrolling thread, not on the thread that called Start.
        /// </summary>
        public event FingerPrintAcquiredDelegate OnFingerPrintAcquired = null;
        public event RegistrationProgressDelegate OnRegistrationProgress = null;


        /// <summary>
        /// Constructor
        /// </summary>
        public UsbFingerPrintReader()
        {
            Console.WriteLine("Anviz.UsbFIngerPrintReader created");
        }


        /// <summary>
        /// Destructor
        /// </summary>
        ~UsbFingerPrintReader()
        {
            // Stop already calls Uninit, so the second call finds initialized false and does
            // nothing.
            Stop();
            Uninit();
            Console.WriteLine("Anviz.UsbFIngerPrintReader destroyed");
        }


        /// <summary>
        /// Get the text description of the error returned by unsuccessful method call
        /// </summary>
        /// <returns>text description of the occurred error</returns>
        public string GetErrorDescription()
        {
            return string.Format("Error {0}: cannot {1}", fpsdk_error, fpsdk_method);
        }


        /// <summary>
        /// Initialize the reader
        /// </summary>
        /// <returns>true if device is found</returns>
        private bool Init()
        {
            // Double-checked under the lock, so concurrent callers open the device only once;
            // later calls return at once without searching again.
            if (!initialized)
            {
                lock (this)
                {
                    if (!initialized)
                    {
                        byte[] pDeviceName = new byte[1024];
                        pDeviceName[0] = 0;
                        Console.Write("Searching Anviz device...");
                        Console.Write("waiting 1000 ms...");
                        System.Threading.Thread.Sleep(1000);
                        // A result of 0 devices gets one more try after another second, so a
                        // failed search costs about two seconds in total.
                        bool accessible = UBio.Methods.AvzFindDevice(pDeviceName) > 0;
                        if (!accessible)
                        {
                            Console.Write("waiting 1000 ms...");
                            System.Threading.Thread.Sleep(1000);
                            accessible = UBio.Methods.AvzFindDevice(pDeviceName) > 0;
                        }
                        if (accessible)
                        {
                            Console.Write("found...");
                            System.Threading.Thread.Sleep(100);
                            uint openResult = 0U;
                            // Tries device IDs upward from the current uDeviceId until one opens
                            // or the short wraps back to 0. For example, if ID 0 fails and ID 1
                            // opens, uDeviceId stays 1. A later Init therefore starts from the
                            // last ID that opened.
                            while ((openResult = UBio.Methods.AvzOpenDevice(this.uDeviceId, 0)) != 0 && (++this.uDeviceId) != 0)
                            {
                            }
                            if (openResult == 0U)
                            {
                                Console.WriteLine("opened.");
                                initialized = true;
                            }
                            else Console.WriteLine("not opened.");
                        }
                        else Console.WriteLine("not found.");
                    }
                }
            }
            return initialized;
        }


        /// <summary>
        /// Uninitialize the reader
        /// </summary>
        private void Uninit()
        {
            if (initialized)
            {
                // The LED is closed before the device itself.
                UBio.Methods.AvzCloseLED(uDeviceId);
                Console.WriteLine("Anviz device closed.");
                UBio.Methods.AvzCloseDevice(uDeviceId);
                initialized = false;
            }
        }


        /// <summary>
        /// Tries to find the USB reader. Returns true if it is connected.
        /// </summary>
        /// <returns>true if the device is found</returns>
        public bool IsPresent()
        {
            return Init();
        }


        /// <summary>
        /// Returns true if the device is started
        /// </summary>
        /// <returns>true if the deviceis started</returns>
        public bool Started()
        {
            return initialized;
        }


        /// <summary>
        /// Starts the reader and subscribes for fingerprint scan events. Will fail if the device is not found.
        /// </summary>
        /// <returns>true if device is found and started</returns>
        public bool Start()
        {
            // A running pass is left as it is, so a second Start neither restarts it nor changes
            // its mode.
            if (enrolling_thread != null && enrolling_thread.IsAlive)
            {
                return true;
            }
            if (!Init())
            {
                return false;
            }
            // Must be reset before the thread starts, because a previous Stop left it true and
            // Enroll would otherwise exit at once.
            terminated = false;
            enrolling_thread = new Thread(() => Enroll());
            enrolling_thread.Start();
            return true;
        }


        byte[] waitFinger()
        {
            // Stays null when Stop ends the wait, and callers check terminated before using it.
            byte[] image = null;
            while (!terminated)
            {
                ushort uStatus = (ushort)Finger.Absent;
                // Clearing first means a poll that writes nothing leaves zeros rather than the
                // previous finger's pixels.
                Array.Clear(UBioSdk.gpImage, 0, UBioSdk.gpImage.Length);
                UBio.Methods.AvzGetImage(uDeviceId, UBioSdk.gpImage, ref uStatus);
                if (uStatus != (ushort)Finger.Absent)
                {
                    // The shared gpImage is overwritten by the next poll and by waitFingerRemoved,
                    // so the caller gets its own copy.
                    image = UBioSdk.gpImage.ToArray();
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(250);
                }
            }
            return image;
        }


        void waitFingerRemoved()
        {
            while (!terminated)
            {
                ushort uStatus = (ushort)Finger.Absent;
                // Each removal poll costs about 800 ms: 400 before reading and 400 more while the
                // finger is still present.
                UBio.Methods.AvzCloseLED(uDeviceId);
                System.Threading.Thread.Sleep(400);
                UBio.Methods.AvzGetImage(uDeviceId, UBioSdk.gpImage, ref uStatus);
                if (uStatus == (ushort)Finger.Absent)
                {
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(400);
                }
            }
        }


        /// <summary>
        /// Generic utility method for reading a bitmap that is written to a temporary file
        /// </summary>
        /// <param name="fileWriter">function taking temporary file name to write a bitmap to</param>
        /// <returns>contents of the written bitmap file, or null on failure</returns>
        byte[] WriteToByteArray(Action<String> fileWriter)
        {
            byte[] result = null;
            try
            {
                // On any exception the result stays null, and Enroll turns a null bitmap into an
                // empty string.
                var temp = Path.GetTempFileName();
                fileWriter(temp);
                result = File.ReadAllBytes(temp);
                File.Delete(temp);
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.TraceException(e, "Cannot write temporary file");
            }
            return result;
        }

        void Enroll()
        {
            var success = false;
            Console.WriteLine("Enrolling with Anviz device...");

            var progress = new BiometricIdentification.FingerprintRegistrationProgress();

            while (!terminated)
            {
                const ushort qualityThreshold = 94;
                byte[][] images = new byte[3][];
                byte[][] features = new byte[3][];
                Thread.Sleep(500);
                // For registration, slots 0 to 2 receive the gray images of the three scans and
                // slots 3 to 5 their binary images. The six-slot array is static, so every reader
                // and every attempt write into the same slots. Identification uses the empty array
                // and produces no bitmaps.
                var bitmaps = IdentificationMode ? NoBitmaps : SixBitmaps;
                int r = 0;
                for (int scan = 0; scan < images.Length; ++scan)
                {
                    if (!IdentificationMode)
                    {
                        progress.RegistrationState = BiometricIdentification.FingerprintRegistrationProgress.WaitingFingerStatusIndexed[scan];
                        // An owner may subscribe to the acquired event alone.
                        OnRegistrationProgress?.Invoke(progress);
                    }

                    images[scan] = waitFinger();

                    if (terminated || IdentificationMode)
                    {
                        break;
                    }

                    // The lambda runs inside WriteToByteArray before scan changes, so it sees the
                    // current scan index.
                    bitmaps[scan] = WriteToByteArray(temp => {UBio.Methods.AvzSaveHueBMPFile(temp, images[scan]);});
                    progress.RegistrationState = BiometricIdentification.FingerprintRegistrationProgress.State.WaitingRemoveFinger;
                    OnRegistrationProgress?.Invoke(progress);
                    waitFingerRemoved();
                    if (terminated)
                    {
                        break;
                    }
                }
                if (terminated)
                {
                    break;
                }
                r = 1;
                for (int scan = 0; scan < images.Length; ++scan)
                {
                    Array.Clear(UBioSdk.gpFeature, 0, UBioSdk.gpFeature.Length);
                    Array.Clear(UBioSdk.gpBin, 0, UBioSdk.gpBin.Length);
                    // Any nonzero result drops the whole attempt, and the outer loop starts over
                    // with three new scans. For example, a failure on scan 2 discards scans 0 and
                    // 1 as well.
                    r = UBio.Methods.AvzProcess(images[scan], UBioSdk.gpFeature, UBioSdk.gpBin, 1, 1, qualityThreshold);
                    if (r != 0)
                    {
                        break;
                    }
                    // gpFeature is cleared and refilled for the next scan, so each feature is
                    // copied out.
                    features[scan] = UBioSdk.gpFeature.ToArray();
                    if (IdentificationMode)
                    {
                        break;
                    }                    
                    bitmaps[scan + 3] = WriteToByteArray(temp => {UBio.Methods.AvzSaveClrBMPFile(temp, UBioSdk.gpBin);});
                }
                if (r != 0)
                {
                    continue;
                }
                {
                    int quality = 0;

                    // Cleared so that bytes beyond the packed count are zero.
                    System.Array.Clear(UBioSdk.gpFeatureBuf, 0, UBioSdk.gpFeatureBuf.Length);
                    ushort count;
                    if (IdentificationMode)
                    {
                        // The single feature is packed twice to fill both halves of the pack.
                        count = UBio.Methods.AvzPackFeature(features[0], features[0], UBioSdk.gpFeatureBuf);
                    }
                    else
                    {
                        // GetMatchingLevel returns the highest level from 9 down to 1 at which
                        // AvzMatch reports 0, or 0 if none does. A lower value therefore means a
                        // less similar pair.
                        ushort[] level =
                        {
                            UBio.GetMatchingLevel(features[0], features[1]),
                            UBio.GetMatchingLevel(features[1], features[2]),
                            UBio.GetMatchingLevel(features[2], features[0])
                        };
                        System.Console.WriteLine("matching levels = ({0}, {1}, {2})", level[0], level[1], level[2]);
                        // Takes the minimum level, and ties keep the earlier pair; for levels (5,
                        // 5, 7) the index is 0.
                        int worstLevelIndex = 0;
                        if (level[1] < level[worstLevelIndex])
                        {
                            worstLevelIndex = 1;
                        }
                        if (level[2] < level[worstLevelIndex])
                        {
                            worstLevelIndex = 2;
                        }
                        ushort worstLevel = level[worstLevelIndex];
                        System.Console.WriteLine("matching level = {0}", worstLevel);
                        // Of the two scans of the least similar pair, worstImageIndex is the one
                        // that also matches the third scan worse: the scan that matches the other
                        // two worst. For levels (7, 3, 8), it is scan 1.
                        int worstImageIndex = worstLevelIndex;
                        if (level[(worstImageIndex+2)%3]>level[(worstImageIndex+1)%3])
                        {
                            worstImageIndex = (worstImageIndex+1) % 3;
                        }
                        System.Console.WriteLine("worstImageIndex = {0}", worstImageIndex);

                        // For example, a worst level of 3 gives 35 and a level of 0 gives 5;
                        // identification keeps quality 0.
                        quality = worstLevel * 10 + 5;
                        // The two scans other than worstImageIndex are packed: features 2 and 0
                        // for levels (7, 3, 8).
                        count = UBio.Methods.AvzPackFeature(features[(worstImageIndex + 1) % 3], features[(worstImageIndex + 2) % 3], UBioSdk.gpFeatureBuf);
                    }
                    var feature = UBioSdk.gpFeatureBuf.ToArray();
                    Console.WriteLine("fingerprint size={0}", count);

                    // Data holds only the first count bytes of the 512-byte pack. Bitmaps keeps
                    // the slot order, with an empty string for a slot that could not be written.
                    var identifier = new BiometricIdentification.BiometricIdentifier
                    {
                        BiometricType = "FingerPrint",
                        Data = Convert.ToBase64String(feature, 0, count),
                        Quality = quality,
                        Bitmaps = bitmaps.Select(bitmap => bitmap != null ? Convert.ToBase64String(bitmap, 0, bitmap.Length) : "").ToArray()
                    };
                    // Unlike the progress event, this one is invoked without a null check, so an
                    // owner has to subscribe before Start.
                    OnFingerPrintAcquired(identifier);
                    if (!IdentificationMode)
                    {
                        progress.RegistrationState = BiometricIdentification.FingerprintRegistrationProgress.State.Success;
                        OnRegistrationProgress?.Invoke(progress);
                    }
                    success = true;
                    // One identifier per Start: the thread ends here, and a later Start creates a
                    // new one.
                    break;
                }
            }

            UBio.Methods.AvzCloseLED(uDeviceId);

            if (!success && !IdentificationMode)
            {
                // Registration that ends without success reports Cancelled after Stop and Error
                // otherwise; identification reports nothing.
                progress.RegistrationState = terminated ? BiometricIdentification.FingerprintRegistrationProgress.State.Cancelled : BiometricIdentification.FingerprintRegistrationProgress.State.Error;
                OnRegistrationProgress?.Invoke(progress);
            }
        }
        


        /// <summary>
        /// Stops the reader and unsubscribes from fingerprint scanning events. Always stops even if the device is not
        /// found.
        /// </summary>
        public void Stop()
        {
            if (enrolling_thread != null)
            {
                terminated = true;
                // Handlers run on this thread, so calling Stop from an event handler would make
                // Join wait on its own thread. The wait also lasts until the current poll sleep
                // ends.
                enrolling_thread.Join();
                enrolling_thread = null;
            }
            Uninit();
        }


        string fpsdk_method = "";
        int fpsdk_error;

        Thread enrolling_thread;
        static byte[][] NoBitmaps = new byte[0][];
        static byte[][] SixBitmaps = new byte[6][];
        bool initialized = false;
        bool terminated;
        short uDeviceId;
    };
} // namespace Anviz
