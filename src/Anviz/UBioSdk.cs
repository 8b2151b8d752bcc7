/**
 * Anviz UBio SDK declaration. Nrequires AvzScanner.dll to be in working directory.
 * 
 * This is basing on UbioSDK V2.5.7.0. It is recommendated that you updated your current UBioSDK driver to version V2.5.7.0.
 **/

using IAvzHandle = System.IntPtr;
using uint32 = System.UInt32;

using fx_int16 = System.Int16;
using fx_int32 = System.Int32;
using fx_uint16 = System.UInt16;
using fx_uint32 = System.UInt32;

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;

namespace Anviz
{
    /// <summary>
    /// Declares the native entry points and the shared work buffers used by the reader.
    /// </summary>
    static class UBioSdk
    {
        /// <summary>
        /// Every import resolves against AvzScanner.dll at the first call, so a missing DLL
        /// surfaces as a DllNotFoundException from that call, not at startup.
        /// </summary>
        public static class NativeMethods
        {
            /// <summary>
            /// Find physically connected Anviz Fingerprint devices.
            /// Returns: connected devices number
            /// Param:
            ///		pDeviceName:first fingerprint device's name
            /// </summary>
            [DllImport("AvzScanner.dll")]
            public static extern fx_uint16 AvzFindDevice(byte[] pDeviceName);

            /// <summary>
            /// Open the Anviz Fingerprint devices
            /// Return: 0 - for SUCCESS, otherwise failed
            /// Param:
            ///		uDeviceID:device id obtained in AvzFindDevice
            ///		hWnd:window handle for showing preview images 
            /// </summary>
            [DllImport("AvzScanner.dll")]
            public static extern fx_uint32 AvzOpenDevice(fx_int16 uDeviceID, fx_uint32 hWnd);

            /// <summary>
            /// Colse the Anviz Fingerprint devices after AvzOpenDevice
            ///	Param:
            ///		uDeviceID:device id obtained in AvzFindDevice
            /// </summary>
            [DllImport("AvzScanner.dll")]
            public static extern void AvzCloseDevice(fx_int16 uDeviceID);

            /// <summary>
            /// Open the LED of the specified Anviz fingerprint device. GetImage can get the fingerprint quickly later after opening LED. Best match usging callers.
            /// </summary>
            /// <param name="uDeviceID">Anviz fingerprintDevice ID</param>
            /// <returns>0 - SUCCESS, otherwise, failed</returns>
            [DllImport("AvzScanner.dll")]
            public static extern fx_uint32 AvzOpenLED(fx_int16 uDeviceID);

            /// <summary>
            /// Close the LED of the specified Anviz fingerprint device. 
            /// </summary>
            /// <param name="uDeviceID">device id obtained in AvzFindDevice and AvzOpenDevice</param>
            [DllImport("AvzScanner.dll")]
            public static extern void AvzCloseLED(fx_int16 uDeviceID);

            /// <summary>
            /// Get the image as input from the Anviz fingerprint device.
            /// </summary>
            /// <param name="uDeviceID">device id obtained in AvzFindDevice and AvzOpenDevice</param>
            /// <param name="pImage">out parameter to return the image, 1 byte per pixel</param>
            /// <param name="uStatus">out parameter to returm the status: true - fingerprint already available, false - fingerprint ready</param>
            [DllImport("AvzScanner.dll")]
            public static extern void AvzGetImage(fx_int16 uDeviceID, byte[] pImage, ref fx_uint16 uStatus);

            /// <summary>
            /// Get the image as input from the Anviz fingerprint device.
            /// </summary>
            /// <param name="uDeviceID">device id obtained in AvzFindDevice and AvzOpenDevice</param>
            /// <param name="pImage">out parameter to return the image, 1 byte per pixel</param>
            /// <param name="uStatus">out parameter to returm the status: true - fingerprint already available, false - fingerprint ready</param>
            [DllImport("AvzScanner.dll")]
            public static extern void AvzGetImage(fx_int16 uDeviceID, nint pImage, ref fx_uint16 uStatus);

            /// <summary>
            /// Get the card ID as input from the Anviz fingerprint device.
            /// </summary>
            /// <param name="uDeviceID">Anviz fingerprint Device ID</param>
            /// <param name="lCardID">out parameter to Card ID</param>
            [DllImport("AvzScanner.dll")]
            public static extern void AvzGetCard(fx_int16 uDeviceID, ref fx_uint32 lCardID);

            /// <summary>
            /// Process or extract the feature from the input image
            /// </summary>
            /// <param name="pimagein">input image from fingerprint device</param>
            /// <param name="feature">out parameter to return character feature</param>
            /// <param name="pimagebin">out parameter to return the binary image for preview</param>
            /// <param name="bthin">fx_false(0) - do not need thin, others - thin</param>
            /// <param name="bdrawfea">fx_true(0) - not draw feature on image, others - draw features on image</param>
            /// <param name="uRate">Matching parameter, default as 60</param>
            /// <returns>The fingerprint quality on success, Otherwise return error code.</returns>
            [DllImport("AvzScanner.dll")]
            public static extern int AvzProcess(byte[] pimagein, byte[] feature, byte[] pimagebin, byte bthin, byte bdrawfea, fx_uint16 uRate);

            /// <summary>
            /// Process or extract the feature from the input image
            /// </summary>
            /// <param name="ptr">input image from fingerprint device</param>
            /// <param name="feature">out parameter to return character feature</param>
            /// <param name="pimagebin">out parameter to return the binary image for preview</param>
            /// <param name="bthin">fx_false(0) - do not need thin, others - thin</param>
            /// <param name="bdrawfea">fx_true(0) - not draw feature on image, others - draw features on image</param>
            /// <param name="uRate">Matching parameter, default as 60</param>
            /// <returns>The fingerprint quality on success, Otherwise return error code.</returns>
            [DllImport("AvzScanner.dll")]
            public static extern int AvzProcess(nint ptr, byte[] feature, byte[] pimagebin, byte bthin, byte bdrawfea, fx_uint16 uRate);

            /// <summary>
            /// Save a preprocessed image on hard disk driver as a BMP file with array of bytes. Typically, it is to save a preview image from AvzProcessing with bdrawfea is 1 or 2
            /// </summary>
            /// <param name="pName">BMP file name, unsigned char *</param>
            /// <param name="praw">data</param>
            /// <returns>0 - for SUCCESS, otherwise, failed</returns>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "0"),
            DllImport("AvzScanner.dll")]
            public static extern fx_uint16 AvzSaveHueBMPFile([MarshalAs(UnmanagedType.LPStr)] String pName, byte[] praw);

            /// <summary>
            /// Save a binary image on hard disk driver as a BMP file with array of bytes. Typically, it is to save a binary image from AvzProcessing with bdrawfea is 0
            /// </summary>
            /// <param name="pName">BMP file name, unsigned char *</param>
            /// <param name="praw">data</param>
            /// <returns>0 - for SUCCESS, otherwise, failed</returns>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "0"),
            DllImport("AvzScanner.dll")]
            public static extern fx_uint16 AvzSaveClrBMPFile([MarshalAs(UnmanagedType.LPStr)] String pName, byte[] praw);

            /// <summary>
            /// Show an image on window handle
            /// </summary>
            /// <param name="pHND">Window handle of a graph "picture"</param>
            /// <param name="praw">Raw image data</param>
            /// <param name="a">reserved, input 0</param>
            /// <param name="b">reserved, input 0</param>
            /// <param name="c">reserved, input 0</param>
            /// <param name="d">reserved, input 0</param>
            /// <param name="e">reserved, input 0</param>
            /// <param name="f">reserved, input 0</param>
            /// <param name="g">reserved, input 0</param>
            /// <param name="h">reserved, input 0</param>
            /// <returns>0 - for SUCCESS, otherwise, failed</returns>
            [DllImport("AvzScanner.dll")]
            public static extern fx_uint16 AvzShowImage(IntPtr pHND, byte[] praw, uint32 a, uint32 b, uint32 c, uint32 d, uint32 e, uint32 f, uint32 g, uint32 h);

            /// <summary>
            /// It is encoding two features to one block of data.
            /// </summary>
            /// <param name="pFeature1">Feature from AvzProcess</param>
            /// <param name="pFeature2">Feature from AvzProcess</param>
            /// <param name="pFeatureBuf">pack var, fx_uint08 [512]</param>
            /// <returns>If success return 360, otherwise, failed</returns>
            [DllImport("AvzScanner.dll")]
            public static extern fx_uint16 AvzPackFeature(byte[] pFeature1, byte[] pFeature2, byte[] pFeatureBuf);

            /// <summary>
            /// It is decoding two combined features from a block of data.
            /// </summary>
            /// <param name="pFeatureBuf">pack var, fx_uint08 [512]</param>
            /// <param name="pFeature1">Feature of one fingerprint</param>
            /// <param name="pFeature2">Feature of one fingerprint</param>
            /// <returns>If success return >= 4, otherwise, failed the number of feature data</returns>
            [DllImport("AvzScanner.dll")]
            public static extern fx_uint16 AvzUnpackFeature(byte[] pFeatureBuf, [Out] byte[] pFeature1, [Out] byte[] pFeature2);

            /// <summary>
            /// Calculate matching score score of two features. The value of matching score is from 0 to 9, 0 is best mathing, 9 is worst.
            /// </summary>
            /// <param name="pFeature1">Feature of one fingerprint from AvzProcess or AvzPackFeature</param>
            /// <param name="pFeature2">Feature of another fingerprint from AvzProcess or AvzPackFeature</param>
            /// <param name="level">dpi10 * dpi</param>
            /// <param name="rotate">reserved, default as 60</param>
            /// <returns>Match level: 0 ~ 9, 0: best, 9: worst</returns>
            [DllImport("AvzScanner.dll")]
            public static extern fx_int32 AvzMatch(byte[] pFeature1, byte[] pFeature2, fx_uint16 level, fx_uint16 rotate);

            /// <summary>
            /// Compare 1 to N. It does N times avzMatch in a feature library.
            /// 
            /// if N=10000, the process is about 0.5937s.
            /// 
            /// In 1 to N model, the most important parameter is level. It affects the FAR directly. 
            /// 
            /// level: 0~9, if level is smaller, the fingerprint similarity for matching is higher, 
            /// 
            /// that means it is more difficult to match a fingerprint between fingerprint A and fingerprint B. 
            /// 
            /// If level is set to 2, that means the FAR of 1 to N is 1/99. if N is 99999, the FAR is 1/99999.
            /// </summary>
            /// <param name="pFeature">Input a pointer pointing to feature data</param>
            /// <param name="gpFeatureLib">Input a pointer pointing to featur library</param>
            /// <param name="FingerNum">number of fingerprints in specified library</param>
            /// <param name="level">matching level</param>
            /// <param name="rotate">angle of fingerprint vectors, default as 60</param>
            [DllImport("AvzScanner.dll")]
            public static extern fx_int32 AvzMatchN(byte[] pFeature, byte[] gpFeatureLib, fx_uint32 FingerNum, fx_uint16 level, fx_uint16 rotate);
        };

        /// <summary>
        /// These buffers are static and shared by every reader instance; the enrolment loop clears
        /// and refills them in turn, so two readers running at once would overwrite each other's
        /// images and features.
        /// </summary>
        public static byte[] gpImage = new byte[78400]; //output gray hued raw image 
        public static byte[] gpBin = new byte[75776]; //output binary raw image 
        public static byte[] gpFeature = new byte[256]; //output features 
        public static byte[] gpFeatureA = new byte[256]; //features of 1st/3rd fingerprint 
        public static byte[] gpFeatureB = new byte[256]; //features of 2nd fingerprint 
        /// <summary>
        /// Sized for the packed form of two features, 512 bytes; the caller keeps only the first
        /// "count" bytes that the pack call reports.
        /// </summary>
        public static byte[] gpFeatureBuf = new byte[512]; //output features, to save space at storage. could decode two features from a pack 
        /// <summary>
        /// Both libraries hold 10000 features of 256 bytes each, 2,560,000 bytes apiece, allocated
        /// when the class is first touched even if no 1-to-N match is ever run.
        /// </summary>
        public static byte[] gpFeatureLib1 = new byte[256 * 10000]; public static byte[] gpFeatureLib2 = new byte[256 * 10000]; //feature library of first 10000 fingerprints and second 10000 fingerprints 
    };
};
