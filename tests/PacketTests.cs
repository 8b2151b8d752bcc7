/*
 * Tests the packet framing and its CRC. Parse feeds bytes from index 1 onward, so frame[0] is
 * never passed to parse. A body byte with one bit flipped must keep the frame from completing.
 */
using System.Text;
using Ralnono.Desktop.Application;
using Utils;
using Xunit;

namespace Ralnono.Desktop.Tests
{
    public class PacketTests
    {
        static UsbReaderMini.PacketC0 Parse(byte[] frame, UsbReaderMini.UtilsC0 utils)
        {
            var packet = new UsbReaderMini.PacketC0(utils);
            // The loop stops when parse returns true or the bytes run out, and the packet is
            // returned either way, so callers must check completed().
            for (int i = 1; i < frame.Length && !packet.parse(frame[i]); i++)
            {
            }
            return packet;
        }

        [Fact]
        public void FrameRoundTripsAndRejectsAChangedBodyByte()
        {
            var utils = new UsbReaderMini.UtilsC0();
            byte[] payload = { 0x07, 0x05, 0x09, 0xAB, 0xCD };
            byte[] frame = new UsbReaderMini.PacketC0(utils, payload).raw();

            var parsed = Parse(frame, utils);
            Assert.True(parsed.completed());
            Assert.Equal(payload, parsed.payload);

            // Flipping the low bit of one body byte leaves the length unchanged, so the frame
            // fails on its check rather than on its size.
            frame[5] ^= 0x01;
            Assert.False(Parse(frame, utils).completed());
        }

        [Fact]
        public void Crc8IsMaxim()
        {
            var crc = new CRC8(CRC8.POLY.CRC8_DALLAS_MAXIM);
            // 0xA1 is the standard CRC-8/MAXIM check value for the ASCII digits 123456789.
            Assert.Equal(0xA1, crc.Checksum(0, Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
