/*
 * Declares the scanner calls: finding and opening a device by a short ID, switching its LED,
 * capturing an image, turning images into features, packing, unpacking and matching those
 * features, and saving bitmaps.
 */
namespace Anviz
{
    public interface IAvzScannerMethods
    {
        ushort AvzFindDevice(byte[] pDeviceName);

        uint AvzOpenDevice(short uDeviceID, uint hWnd);

        void AvzCloseDevice(short uDeviceID);

        uint AvzOpenLED(short uDeviceID);

        void AvzCloseLED(short uDeviceID);

        /// <summary>
        /// uStatus is passed by ref, so the implementation writes a status back into the caller's
        /// own variable.
        /// </summary>
        void AvzGetImage(short uDeviceID, byte[] pImage, ref ushort uStatus);

        int AvzProcess(byte[] pimagein, byte[] feature, byte[] pimagebin, byte bthin, byte bdrawfea, ushort uRate);

        ushort AvzSaveHueBMPFile(string pName, byte[] praw);

        ushort AvzSaveClrBMPFile(string pName, byte[] praw);

        ushort AvzPackFeature(byte[] pFeature1, byte[] pFeature2, byte[] pFeatureBuf);

        int AvzUnpackFeature(byte[] pFeatureBuf, byte[] pFeature1, byte[] pFeature2);

        int AvzMatch(byte[] pFeature1, byte[] pFeature2, ushort level, ushort rotate);
    }
}
