using IAvzHandle = System.IntPtr;
using uint32 = System.UInt32;

using fx_int16 = System.Int16;
using fx_int32 = System.Int32;
using fx_uint16 = System.UInt16;
using fx_uint32 = System.UInt32;

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;

namespace Anviz
{
    /// <summary>
    /// Groups the SDK interface, its native, tracing and emulated implementations, and helpers that
    /// go through the swappable Methods field.
    /// </summary>
    public static class UBio
    {
        /// <summary>
        /// Interface that describes the set of methods implemented by the native UBioSDK
        /// </summary>
        public interface IAvzScannerMethods
        {
            /// <summary>
            /// Each member mirrors one native export; arrays are filled in place by the callee, so
            /// callers must pass buffers of the size the SDK expects.
            /// </summary>
            void AvzCloseDevice(short uDeviceID);
            void AvzCloseLED(short uDeviceID);
            ushort AvzFindDevice(byte[] pDeviceName);
            void AvzGetImage(short uDeviceID, byte[] pImage, ref ushort uStatus);
            uint AvzOpenDevice(short uDeviceID, uint hWnd);
            uint AvzOpenLED(short uDeviceID);
            /// <summary>
            /// The native import documents its return value as quality on success; the interface
            /// doc says 0 on success, and callers treat any non-zero result as failure.
            /// </summary>
            int AvzProcess(byte[] pimagein, byte[] feature, byte[] pimagebin, byte bthin, byte bdrawfea, ushort uRate);
            ushort AvzSaveHueBMPFile(string pName, byte[] praw);
            ushort AvzSaveClrBMPFile(string pName, byte[] praw);
            ushort AvzPackFeature(byte[] pFeature1, byte[] pFeature2, byte[] pFeatureBuf);
            int AvzUnpackFeature(byte[] pFeatureBuf, byte[] pFeature1, byte[] pFeature2);
            int AvzMatch(byte[] pFeature1, byte[] pFeature2, ushort level, ushort rotate);
        }

        /// <summary>
        /// Standard implementation of the UbioSDK.
        /// Uses P/Invoke to access native DLL functions
        /// </summary>
        public class AvzScannerMethods : IAvzScannerMethods
        {
            /// <summary>
            /// Close specified Anviz fingerprint device. The device must have been previously opened with AvzOpenDevice.
            /// </summary>
            /// <param name="uDeviceID">id of the Anviz Fingerprint device to close (returned by AvzOpenDevice)</param>
            public void AvzCloseDevice(short uDeviceID)
            {
                // Forwards to the P/Invoke declaration without checking the result, so native
                // errors pass straight through to the caller.
                UBioSdk.NativeMethods.AvzCloseDevice(uDeviceID);
            }

            /// <summary>
            /// Close the LED of the specified Anviz fingerprint device. The device and the LED must have been previously opened with AvzOpenDevice and AvzOpenLED.
            /// </summary>
            /// <param name="uDeviceID">id of the Anviz Fingerprint device whose LED to close (returned by AvzOpenDevice)</param>
            public void AvzCloseLED(short uDeviceID)
            {
                UBioSdk.NativeMethods.AvzCloseLED(uDeviceID);
            }

            /// <summary>
            /// Find physically connected Anviz Fingerprint devices.
            /// </summary>
            /// <param name="pDeviceName">Out parameter to return the name of the first found Anviz fingerprint device</param>
            /// <returns>The number of connected devices</returns>
            public ushort AvzFindDevice(byte[] pDeviceName)
            {
                return UBioSdk.NativeMethods.AvzFindDevice(pDeviceName);
            }

            /// <summary>
            /// Get the image as input from the Anviz fingerprint device. The device must have been previously opened with AvzOpenDevice.
            /// </summary>
            /// <param name="uDeviceID">id of the Anviz Fingerprint device to get the image from (returned by AvzOpenDevice)</param>
            /// <param name="pImage">an array to return the image, 1 byte per pixel</param>
            /// <param name="uStatus">out parameter to returm the status: 0 - fingerprint already available, 1 - fingerprint ready</param>
            public void AvzGetImage(short uDeviceID, byte[] pImage, ref ushort uStatus)
            {
                // The status is passed by ref; the caller's initial value is only a default and
                // may be overwritten by the native call.
                UBioSdk.NativeMethods.AvzGetImage(uDeviceID, pImage, ref uStatus);
            }

            /// <summary>
            /// Open the specified Anviz fingerprint device.
            /// </summary>
            /// <param name="uDeviceID">device id obtained in AvzFindDevice</param>
            /// <param name="hWnd">window handle for showing preview images</param>
            /// <returns>0 - for SUCCESS, otherwise, failed</returns>
            public uint AvzOpenDevice(short uDeviceID, uint hWnd)
            {
                return UBioSdk.NativeMethods.AvzOpenDevice(uDeviceID, hWnd);
            }

            /// <summary>
            /// Open the LED of the specified Anviz fingerprint device. GetImage can get the fingerprint quickly later after opening LED. Best match usging callers.
            /// </summary>
            /// <param name="uDeviceID">device id obtained in AvzFindDevice and AvzOpenDevice</param>
            /// <returns>0 - for SUCCESS, otherwise, failed.</returns>
            public uint AvzOpenLED(short uDeviceID)
            {
                return UBioSdk.NativeMethods.AvzOpenLED(uDeviceID);
            }

            /// <summary>
            /// Extract feature data from a fingerprint image.
            /// </summary>
            /// <param name="pimagein">a preprocessed fingerprint image from the Anviz fingerprint device</param>
            /// <param name="feature">out parameter to return the extracted fingerprint feature</param>
            /// <param name="pimagebin">out parameter to return the preprocessed binary image, may be null if not needed</param>
            /// <param name="bthin">reserved and should be 1</param>
            /// <param name="bdrawfea">whether to draw the feature in the pimagebin out parameter</param>
            /// <param name="uRate">reserved, default as 60</param>
            /// <returns>0 - SUCCESS, otherwise, failed</returns>
            public int AvzProcess(byte[] pimagein, byte[] feature, byte[] pimagebin, byte bthin, byte bdrawfea, ushort uRate)
            {
                return UBioSdk.NativeMethods.AvzProcess(pimagein, feature, pimagebin, bthin, bdrawfea, uRate);
            }

            /// <summary>
            /// Save a preprocessed image on hard disk driver as a BMP file with array of bytes. Typically, it is to save a preview image from AvzProcessing with bdrawfea is 1 or 2
            /// </summary>
            /// <param name="pName">BMP file name, unsigned char *</param>
            /// <param name="praw">data</param>
            /// <returns>0 - for SUCCESS, otherwise, failed</returns>
            public ushort AvzSaveHueBMPFile(string pName, byte[] praw)
            {
                return UBioSdk.NativeMethods.AvzSaveHueBMPFile(pName, praw);
            }

            /// <summary>
            /// Save a binary image on hard disk driver as a BMP file with array of bytes. Typically, it is to save a binary image from AvzProcessing with bdrawfea is 0
            /// </summary>
            /// <param name="pName">BMP file name, unsigned char *</param>
            /// <param name="praw">data</param>
            /// <returns>0 - for SUCCESS, otherwise, failed</returns>
            public ushort AvzSaveClrBMPFile(string pName, byte[] praw)
            {
                return UBioSdk.NativeMethods.AvzSaveClrBMPFile(pName, praw);
            }

            /// <summary>
            /// It is encoding two features to one block of data.
            /// </summary>
            /// <param name="pFeature1">Feature from AvzProcess</param>
            /// <param name="pFeature2">Feature from AvzProcess</param>
            /// <param name="pFeatureBuf">pack var, fx_uint08 [512]</param>
            /// <returns>If success return 360, otherwise, failed</returns>
            public ushort AvzPackFeature(byte[] pFeature1, byte[] pFeature2, byte[] pFeatureBuf)
            {
                return UBioSdk.NativeMethods.AvzPackFeature(pFeature1, pFeature2, pFeatureBuf);
            }

            /// <summary>
            /// It is decoding two combined features from a block of data.
            /// </summary>
            /// <param name="pFeatureBuf">pack var, fx_uint08 [512]</param>
            /// <param name="pFeature1">Feature of one fingerprint</param>
            /// <param name="pFeature2">Feature of one fingerprint</param>
            /// <returns>If success return >= 4, otherwise, failed the number of feature data</returns>
            public int AvzUnpackFeature(byte[] pFeatureBuf, byte[] pFeature1, byte[] pFeature2)
            {
                return UBioSdk.NativeMethods.AvzUnpackFeature(pFeatureBuf, pFeature1, pFeature2);
            }

            /// <summary>
            /// Calculate matching score score of two features. The value of matching score is from 0 to 9, 0 is best mathing, 9 is worst.
            /// </summary>
            /// <param name="pFeature1">Feature of one fingerprint from AvzProcess or AvzPackFeature</param>
            /// <param name="pFeature2">Feature of another fingerprint from AvzProcess or AvzPackFeature</param>
            /// <param name="level">dpi10 * dpi</param>
            /// <param name="rotate">reserved, default as 60</param>
            /// <returns>Match level: 0 ~ 9, 0: best, 9: worst</returns>
            public int AvzMatch(byte[] pFeature1, byte[] pFeature2, ushort level, ushort rotate)
            {
                return UBioSdk.NativeMethods.AvzMatch(pFeature1, pFeature2, level, rotate);
            }
        };

        /// <summary>
        /// Wrapper around another implementation of the UbioSDK.
        /// Writes every call and its result to the console
        /// </summary>
        public class AvzScannerTracer : IAvzScannerMethods
        {
            /// <summary>
            /// The wrapped implementation does the real work; this class only logs around it.
            /// </summary>
            private IAvzScannerMethods implementation;

            public AvzScannerTracer(IAvzScannerMethods implementation)
            {
                this.implementation = implementation;
            }

            private void WriteLine(String s)
            {
                // Goes to the console, so output is lost when the process runs as a Windows
                // service without a console.
                Console.WriteLine(s);
            }

            /// <summary>
            /// Close specified Anviz fingerprint device. The device must have been previously opened with AvzOpenDevice.
            /// </summary>
            /// <param name="uDeviceID">id of the Anviz Fingerprint device to close (returned by AvzOpenDevice)</param>
            public void AvzCloseDevice(short uDeviceID)
            {
                WriteLine(String.Format("AvzCloseDevice(uDeviceID: {0})", uDeviceID));
                implementation.AvzCloseDevice(uDeviceID);
            }

            /// <summary>
            /// Close the LED of the specified Anviz fingerprint device. The device and the LED must have been previously opened with AvzOpenDevice and AvzOpenLED.
            /// </summary>
            /// <param name="uDeviceID">id of the Anviz Fingerprint device whose LED to close (returned by AvzOpenDevice)</param>
            public void AvzCloseLED(short uDeviceID)
            {
                WriteLine(String.Format("AvzCloseLED(uDeviceID: {0})", uDeviceID));
                implementation.AvzCloseLED(uDeviceID);
            }

            /// <summary>
            /// Find physically connected Anviz Fingerprint devices.
            /// </summary>
            /// <param name="pDeviceName">Out parameter to return the name of the first found Anviz fingerprint device</param>
            /// <returns>The number of connected devices</returns>
            public ushort AvzFindDevice(byte[] pDeviceName)
            {
                var r = implementation.AvzFindDevice(pDeviceName);
                // Arrays are formatted with their type name, not their contents, so the log shows
                // only the call and the result.
                WriteLine(String.Format("AvzFindDevice(pDeviceName: {0}) returns {1}", pDeviceName,  r));
                return r;
            }

            /// <summary>
            /// Get the image as input from the Anviz fingerprint device. The device must have been previously opened with AvzOpenDevice.
            /// </summary>
            /// <param name="uDeviceID">id of the Anviz Fingerprint device to get the image from (returned by AvzOpenDevice)</param>
            /// <param name="pImage">an array to return the image, 1 byte per pixel</param>
            /// <param name="uStatus">out parameter to returm the status: 0 - fingerprint already available, 1 - fingerprint ready</param>
            public void AvzGetImage(short uDeviceID, byte[] pImage, ref ushort uStatus)
            {
                // Logged after the call so the status printed is the one returned by the device,
                // not the value passed in.
                implementation.AvzGetImage(uDeviceID, pImage, ref uStatus);
                WriteLine(String.Format("AvzGetImage(uDeviceID: {0}, pImage: {1}, ref uStatus: {2})", uDeviceID, pImage, uStatus));
            }

            /// <summary>
            /// Open the specified Anviz fingerprint device.
            /// </summary>
            /// <param name="uDeviceID">device id obtained in AvzFindDevice</param>
            /// <param name="hWnd">window handle for showing preview images</param>
            /// <returns>0 - for SUCCESS, otherwise, failed</returns>
            public uint AvzOpenDevice(short uDeviceID, uint hWnd)
            {
                var r = implementation.AvzOpenDevice(uDeviceID, hWnd);
                WriteLine(String.Format("AvzOpenDevice(uDeviceID: {0}, hWnd: {1}) returns {2}", uDeviceID, hWnd, r));
                return r;
            }

            /// <summary>
            /// Open the LED of the specified Anviz fingerprint device. GetImage can get the fingerprint quickly later after opening LED. Best match usging callers.
            /// </summary>
            /// <param name="uDeviceID">device id obtained in AvzFindDevice and AvzOpenDevice</param>
            /// <returns>0 - for SUCCESS, otherwise, failed.</returns>
            public uint AvzOpenLED(short uDeviceID)
            {
                var r = implementation.AvzOpenLED(uDeviceID);
                WriteLine(String.Format("AvzOpenLED(uDeviceID: {0}) returns {1}", uDeviceID, r));
                return r;
            }

            /// <summary>
            /// Extract feature data from a fingerprint image.
            /// </summary>
            /// <param name="pimagein">a preprocessed fingerprint image from the Anviz fingerprint device</param>
            /// <param name="feature">out parameter to return the extracted fingerprint feature</param>
            /// <param name="pimagebin">out parameter to return the preprocessed binary image, may be null if not needed</param>
            /// <param name="bthin">reserved and should be 1</param>
            /// <param name="bdrawfea">whether to draw the feature in the pimagebin out parameter</param>
            /// <param name="uRate">reserved, default as 60</param>
            /// <returns>0 - SUCCESS, otherwise, failed</returns>
            public int AvzProcess(byte[] pimagein, byte[] feature, byte[] pimagebin, byte bthin, byte bdrawfea, ushort uRate)
            {
                var r = implementation.AvzProcess(pimagein, feature, pimagebin, bthin, bdrawfea, uRate);
                WriteLine(String.Format("AvzProcess(pimagein: {0}, feature: {1}, pimagebin: {2}, bthin: {3}, bdrawfea: {4}, uRate: {5}) returns {6}", pimagein, feature, pimagebin, bthin, bdrawfea, uRate, r));
                return r;
            }

            /// <summary>
            /// Save a preprocessed image on hard disk driver as a BMP file with array of bytes. Typically, it is to save a preview image from AvzProcessing with bdrawfea is 1 or 2
            /// </summary>
            /// <param name="pName">BMP file name, unsigned char *</param>
            /// <param name="praw">data</param>
            public ushort AvzSaveHueBMPFile(string pName, byte[] praw)
            {
                var r = implementation.AvzSaveHueBMPFile(pName, praw);
                WriteLine(String.Format("AvzSaveHueBMPFile(pName: {0}, praw: {1}) returns {2}", pName, praw, r));
                return r;
            }

            /// <summary>
            /// Save a binary image on hard disk driver as a BMP file with array of bytes. Typically, it is to save a binary image from AvzProcessing with bdrawfea is 0
            /// </summary>
            /// <param name="pName">BMP file name, unsigned char *</param>
            /// <param name="praw">data</param>
            public ushort AvzSaveClrBMPFile(string pName, byte[] praw)
            {
                var r = implementation.AvzSaveClrBMPFile(pName, praw);
                WriteLine(String.Format("AvzSaveClrBMPFile(pName: {0}, praw: {1}) returns {2}", pName, praw, r));
                return r;
            }

            /// <summary>
            /// It is encoding two features to one block of data.
            /// </summary>
            /// <param name="pFeature1">Feature from AvzProcess</param>
            /// <param name="pFeature2">Feature from AvzProcess</param>
            /// <param name="pFeatureBuf">pack var, fx_uint08 [512]</param>
            public ushort AvzPackFeature(byte[] pFeature1, byte[] pFeature2, byte[] pFeatureBuf)
            {
                var r = implementation.AvzPackFeature(pFeature1, pFeature2, pFeatureBuf);
                WriteLine(String.Format("AvzPackFeature(pFeature1: {0}, pFeature2: {1}, pFeatureBuf: {2}) returns {3}", pFeature1, pFeature2, pFeatureBuf, r));
                return r;
            }

            /// <summary>
            /// It is decoding two combined features from a block of data.
            /// </summary>
            /// <param name="pFeatureBuf">pack var, fx_uint08 [512]</param>
            /// <param name="pFeature1">Feature of one fingerprint</param>
            /// <param name="pFeature2">Feature of one fingerprint</param>
            public int AvzUnpackFeature(byte[] pFeatureBuf, byte[] pFeature1, byte[] pFeature2)
            {
                var r = implementation.AvzUnpackFeature(pFeatureBuf, pFeature1, pFeature2);
                WriteLine(String.Format("AvzUnpackFeature(pFeatureBuf: {0}, pFeature1: {1}, pFeature2: {2}) returns {3}", pFeatureBuf, pFeature1, pFeature2, r));
                return r;
            }

            /// <summary>
            /// Calculate matching score score of two features. The value of matching score is from 0 to 9, 0 is best mathing, 9 is worst.
            /// </summary>
            /// <param name="pFeature1">Feature of one fingerprint from AvzProcess or AvzPackFeature</param>
            /// <param name="pFeature2">Feature of another fingerprint from AvzProcess or AvzPackFeature</param>
            /// <param name="level">dpi10 * dpi</param>
            /// <param name="rotate">reserved, default as 60</param>
            /// <returns>The value of matching score is from 0 to 9, 0 is best mathing, 9 is worst</returns>
            public int AvzMatch(byte[] pFeature1, byte[] pFeature2, ushort level, ushort rotate)
            {
                var r = implementation.AvzMatch(pFeature1, pFeature2, level, rotate);
                WriteLine(String.Format("AvzMatch(pFeature1: {0}, pFeature2: {1}, level: {2}, rotate: {3}) returns {4}", pFeature1, pFeature2, level, rotate, r));
                return r;
            }
        };

        /// <summary>
        /// Emulator of the UbioSDK that works without an actual fingerprint reader.
        /// </summary>
        public class AvzScannerEmulator : IAvzScannerMethods
        {
            /// <summary>
            /// Close specified Anviz fingerprint device. The device must have been previously opened with AvzOpenDevice.
            /// </summary>
            /// <param name="uDeviceID">id of the Anviz Fingerprint device to close (returned by AvzOpenDevice)</param>
            public void AvzCloseDevice(short uDeviceID)
            {
            }

            /// <summary>
            /// Close the LED of the specified Anviz fingerprint device. The device and the LED must have been previously opened with AvzOpenDevice and AvzOpenLED.
            /// </summary>
            /// <param name="uDeviceID">id of the Anviz Fingerprint device whose LED to close (returned by AvzOpenDevice)</param>
            public void AvzCloseLED(short uDeviceID)
            {
            }

            /// <summary>
            /// Find physically connected Anviz Fingerprint devices.
            /// </summary>
            /// <param name="pDeviceName">Out parameter to return the name of the first found Anviz fingerprint device</param>
            /// <returns>The number of connected devices</returns>
            public ushort AvzFindDevice(byte[] pDeviceName)
            {
                return 1;
            }

            /// <summary>
            /// Get the image as input from the Anviz fingerprint device. The device must have been previously opened with AvzOpenDevice.
            /// </summary>
            /// <param name="uDeviceID">id of the Anviz Fingerprint device to get the image from (returned by AvzOpenDevice)</param>
            /// <param name="pImage">an array to return the image, 1 byte per pixel</param>
            /// <param name="uStatus">out parameter to returm the status: 0 - fingerprint already available, 1 - fingerprint ready</param>
            public void AvzGetImage(short uDeviceID, byte[] pImage, ref ushort uStatus)
            {
                // Toggles the status on every call, so a caller polling for a finger sees it on
                // every other call and a caller waiting for removal also succeeds on the next
                // call.
                this.uStatus = (ushort)(1 - this.uStatus);
                uStatus = this.uStatus;
                if (uStatus == 1)
                {
                    // Cycles the image marker 2, 1, 3, 2, 1, 3... starting from 0, so the marker
                    // always stays within 1 to 3.
                    imageCount = ((imageCount + 1) % 3) + 1;
                    for (int i = 0; i < pImage.Length; ++i)
                    {
                        // Fills the whole image with the marker so later steps can recover which
                        // image it was from the first byte.
                        pImage[i] = (byte)imageCount;
                    }
                }
            }

            /// <summary>
            /// Open the specified Anviz fingerprint device.
            /// </summary>
            /// <param name="uDeviceID">device id obtained in AvzFindDevice</param>
            /// <param name="hWnd">window handle for showing preview images</param>
            /// <returns>0 - for SUCCESS, otherwise, failed</returns>
            public uint AvzOpenDevice(short uDeviceID, uint hWnd)
            {
                return 0U;
            }

            /// <summary>
            /// Open the LED of the specified Anviz fingerprint device. GetImage can get the fingerprint quickly later after opening LED. Best match usging callers.
            /// </summary>
            /// <param name="uDeviceID">device id obtained in AvzFindDevice and AvzOpenDevice</param>
            /// <returns>0 - for SUCCESS, otherwise, failed.</returns>
            public uint AvzOpenLED(short uDeviceID)
            {
                return 0U;
            }

            /// <summary>
            /// Extract feature data from a fingerprint image.
            /// </summary>
            /// <param name="pimagein">a preprocessed fingerprint image from the Anviz fingerprint device</param>
            /// <param name="feature">out parameter to return the extracted fingerprint feature</param>
            /// <param name="pimagebin">out parameter to return the preprocessed binary image, may be null if not needed</param>
            /// <param name="bthin">reserved and should be 1</param>
            /// <param name="bdrawfea">whether to draw the feature in the pimagebin out parameter</param>
            /// <param name="uRate">reserved, default as 60</param>
            /// <returns>0 - SUCCESS, otherwise, failed</returns>
            public int AvzProcess(byte[] pimagein, byte[] feature, byte[] pimagebin, byte bthin, byte bdrawfea, ushort uRate)
            {
                // An empty input leaves the outputs untouched but still reports success.
                if (pimagein.Length > 0)
                {
                    for (int i = 0; i < feature.Length; ++i)
                    {
                        feature[i] = pimagein[0];
                    }
                    // pimagebin may be null, as the native call allows.
                    for (int i = 0; pimagebin != null && i < pimagebin.Length; ++i)
                    {
                        pimagebin[i] = pimagein[0];
                    }
                }
                return 0;
            }

            /// <summary>
            /// Save a preprocessed image on hard disk driver as a BMP file with array of bytes. Typically, it is to save a preview image from AvzProcessing with bdrawfea is 1 or 2
            /// </summary>
            /// <param name="pName">BMP file name, unsigned char *</param>
            /// <param name="praw">data</param>
            public ushort AvzSaveHueBMPFile(string pName, byte[] praw)
            {
                // The first byte carries the image marker set by AvzGetImage; only markers 1 to 3
                // map to sample files.
                if (praw.Length > 0 && praw[0] >= 1 && praw[0] <= 3)
                {
                    var fname = String.Format(@"D:\anviz\img{0}.bmp", praw[0]);
                    if (File.Exists(fname))
                    {
                        // Overwrites the destination; if no sample file exists, the destination is
                        // left as created by the caller and success is still returned.
                        File.Copy(fname, pName, true);
                    }
                }
                return 0;
            }

            /// <summary>
            /// Save a binary image on hard disk driver as a BMP file with array of bytes. Typically, it is to save a binary image from AvzProcessing with bdrawfea is 0
            /// </summary>
            /// <param name="pName">BMP file name, unsigned char *</param>
            /// <param name="praw">data</param>
            public ushort AvzSaveClrBMPFile(string pName, byte[] praw)
            {
                if (praw.Length > 0 && praw[0] >= 1 && praw[0] <= 3)
                {
                    var fname = String.Format(@"D:\anviz\bin{0}.bmp", praw[0]);
                    if (File.Exists(fname))
                    {
                        File.Copy(fname, pName, true);
                    }
                }
                return 0;
            }

            /// <summary>
            /// It is encoding two features to one block of data.
            /// </summary>
            /// <param name="pFeature1">Feature from AvzProcess</param>
            /// <param name="pFeature2">Feature from AvzProcess</param>
            /// <param name="pFeatureBuf">pack var, fx_uint08 [512]</param>
            public ushort AvzPackFeature(byte[] pFeature1, byte[] pFeature2, byte[] pFeatureBuf)
            {
                // Returns the documented success size without writing the buffer, so callers
                // receive whatever the buffer already held.
                return 360;
            }

            /// <summary>
            /// It is decoding two combined features from a block of data.
            /// </summary>
            /// <param name="pFeatureBuf">pack var, fx_uint08 [512]</param>
            /// <param name="pFeature1">Feature of one fingerprint</param>
            /// <param name="pFeature2">Feature of one fingerprint</param>
            public int AvzUnpackFeature(byte[] pFeatureBuf, byte[] pFeature1, byte[] pFeature2)
            {
                // A return of 0 is a failed unpack, so GetUnpackedFeature returns the packed
                // input as is.
                return 0;
            }

            /// <summary>
            /// Calculate matching score score of two features. The value of matching score is from 0 to 9, 0 is best mathing, 9 is worst.
            /// </summary>
            /// <param name="pFeature1">Feature of one fingerprint from AvzProcess or AvzPackFeature</param>
            /// <param name="pFeature2">Feature of another fingerprint from AvzProcess or AvzPackFeature</param>
            /// <param name="level">dpi10 * dpi</param>
            /// <param name="rotate">reserved, default as 60</param>
            /// <returns>Match level: 0 ~ 9, 0: best, 9: worst</returns>
            public int AvzMatch(byte[] pFeature1, byte[] pFeature2, ushort level, ushort rotate)
            {
                // Always the worst score, so GetMatchingLevel on emulated features returns 0 for
                // every pair.
                return 9;
            }

            private ushort uStatus;
            private int imageCount = 0;
        };

        /// <summary>
        /// The vector angle of a fingerprint, used by the AvzMatch method.
        /// </summary>
        public const ushort DefaultRotate = 60;

        /// <summary>
        /// Unpacks a fingerprint feature stored in a format that takes less space.
        /// Packed fingerprint feature occupies 512 bytes, which is not acceptable by
        /// Anviz Server.
        /// </summary>
        /// <param name="feature">fingerprint feature in a packed format</param>
        /// <returns>fingerprint feature in an unpacked format</returns>
        public static byte[] GetUnpackedFeature(byte[] feature)
        {
            // Anything shorter than one 256-byte feature is assumed to be unpacked already and
            // returned as is.
            if (feature.Length >= 256)
            {
                var feature1 = new byte[256];
                var feature2 = new byte[256];
                var r = Methods.AvzUnpackFeature(feature, feature1, feature2);
                // Below 4 is a failed unpack, so the packed input is returned unchanged; only the
                // first of the two decoded features is kept.
                return r < 4 ? feature : feature1;
            }
            else
            {
                return feature;
            }
        }

        /// <summary>
        /// Computes "fingerprint level" ("level" as used by fingerprint Anviz SDK).
        /// level reflects the closeness of two fingerprints features extracted from the same finger:
        /// 0 stands for 'no match', maximum level value of 9 stands for 'exact match'
        /// </summary>
        /// <param name="feature1">first fingerprint feature for matching</param>
        /// <param name="feature2">seconds fingerprint feature for matching</param>
        public static ushort GetMatchingLevel(byte[] feature1, byte[] feature2, ushort rotate = DefaultRotate)
        {
            // Tries levels 9 down to 1 and stops at the first one at which AvzMatch reports 0; the
            // result is 0 when no level matches. For example, matching at 7 but not at 9 or 8
            // gives 7.
            ushort level = 9;
            for (; level > 0; --level)
            {
                if (Methods.AvzMatch(feature1, feature2, level, rotate) == 0)
                {
                    break;
                }
            }
            return level;
        }

        /// <summary>
        /// Public and writable so the tracer or emulator can be swapped in; every helper here and
        /// the reader go through this field.
        /// </summary>
        public static IAvzScannerMethods Methods = new AvzScannerMethods();
    };
} // namespace Anviz
