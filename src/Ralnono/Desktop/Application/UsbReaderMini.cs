/*
 * Exchanges framed, encrypted packets with a serial card reader. PacketC0 builds outgoing frames:
 * a padded body with its own CRC-8 is encrypted and followed by a CRC-8 of the encrypted bytes.
 * Fed one byte at a time, PacketC0 also checks and decodes incoming frames. CardReading reads
 * bytes in DataReceived, starts a candidate PacketC0 at each 0xC0 byte and hands each fully
 * checked packet to packetReceived. packetReceived wakes the one request waiting in sendPacketTask
 * when the reply command matches; commandLock serializes requests, so the sending thread and the
 * serial event thread share one expected command and one reply slot. GetVersion starts a
 * background poll loop whose card replies become card number strings, and the property and
 * firmware methods wrap PacketBE requests inside CMDC0_BE_DATA payloads.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Ralnono.Security.Cryptography;
using Utils;

namespace Ralnono.Desktop.Application
{
    class UsbReaderMini
    {
        #region UtilsC0

        /// <summary>
        /// Shared by every PacketC0 of one CardReading, so building and parsing use the same key,
        /// the same encoder and decoder pair and the same CRC-8 calculator.
        /// </summary>
        public class UtilsC0
        {
            // device encryption key placeholder
            public byte[] key = new byte[32];

            public IDecryptable decoder = new GOSTDecoder();
            public IEncryptable encoder = new GOSTEncoder();

            public CRC8 crc_dallas = new CRC8(CRC8.POLY.CRC8_DALLAS_MAXIM);
        }

        #endregion

        #region Packet

        public class PacketBE
        {
            /// <summary>
            /// Inner commands carried at payload[1] of CMDC0_BE_DATA packets; each reply value is
            /// its request plus one.
            /// </summary>
            public enum Command : byte
            {
                CMDBE_PROPERTY_READ = 5,
                CMDBE_PROPERTY_READ_REPLY = 6,
                CMDBE_PROPERTY_WRITE = 7,
                CMDBE_PROPERTY_WRITE_REPLY = 8,
                CMDBE_FILE_WRITE = 10,
                CMDBE_FILE_WRITE_REPLY = 11,
            }

            /// <summary>
            /// Property ids sent at payload[2]; readProperty and writeProperty require replies to
            /// echo the same id there.
            /// </summary>
            public enum Property : byte
            {
                PROPERTY_ID_READER_INTERFACE = 0x03,
                PROPERTY_ID_ACCESS_ID_ENCRYPTION_KEY = 0x06,
                PROPERTY_ID_READER_CAPABILITY = 0x07,
                PROPERTY_ID_INDICATION = 0x08,
                PROPERTY_ID_FACILITY_CODE = 0x09,
                PROPERTY_ID_ENGINEER_ACCESS_CODE = 0x0A,
            }

            /// <summary>
            /// Status byte checked by writeProperty at reply payload[3] and by UploadFirmware's
            /// announcement at payload[2].
            /// </summary>
            public enum Result : byte
            {
                Success = 0x01,
                AccessDenied = 0x00,
                UnknownProperty = 0xFF,
            }

            /// <summary>
            /// First data byte of the facility code property; a code is reported only with Used.
            /// </summary>
            public enum FacilityCodeFlags : byte
            {
                Unused = 0x00,
                Used = 0x01,
            }
        }

        /// <summary>
        /// Holds one frame, either built for sending from a payload or assembled byte by byte
        /// through parse.
        /// </summary>
        public class PacketC0
        {
            public const byte MAGIC = 0xC0;
            UtilsC0 utils;
            State state;
            public byte CtrlId;
            public byte Dst;
            /// <summary>
            /// Body length, set by the sending constructor or read from the frame's LEN byte;
            /// totalLength adds the five header and CRC bytes to it.
            /// </summary>
            byte Len;
            public byte[] body;
            byte[] bodyEncrypted;
            byte pktId;
            public byte[] payload;
            public byte payloadCrc8;
            byte crc8;
            /// <summary>
            /// Number of encrypted body bytes stored so far while in the BODY state.
            /// </summary>
            byte receivedBodyLen;

            private const byte defaultCtrlId = 0x00;
            private const byte defaultDst = 0x00;

            /// <summary>
            /// 120 bytes is the largest padded body the sending constructor allows; received LEN
            /// values must be below it.
            /// </summary>
            private byte maximalBodyLength = 0x78;

            /// <summary>
            /// COMPLETED and SKIP are terminal: parse has no case for them, so once reached the
            /// packet ignores all further bytes.
            /// </summary>
            enum State
            {
                CTRL_ID = 0,
                DST,
                LEN,
                BODY,
                CRC8,
                COMPLETED,
                SKIP
            };

            /// <summary>
            /// Card technology code read from poll reply payload[3].
            /// </summary>
            public enum CardType : byte
            {
                RS_PRO_CARD_TYPE_UNK = 0,
                RS_PRO_CARD_TYPE_ASK = 1,
                RS_PRO_CARD_TYPE_HID = 2,
                RS_PRO_CARD_TYPE_SRD = 3,
                RS_PRO_CARD_TYPE_INR = 4,
                RS_PRO_CARD_TYPE_SPP = 5,
                RS_PRO_CARD_TYPE_MIF = 6,
                RS_PRO_CARD_TYPE_BLE = 7,
                RS_PRO_CARD_TYPE_BEA = 8,
            }

            /// <summary>
            /// Checked at payload[1] of a poll reply; only CTLC0_CARD_INFO produces a card number.
            /// </summary>
            public enum Control : byte
            {
                CTLC0_CARD_INFO = 0x01,
                CTLC0_INP_STS = 0x02,
                CTLC0_BLE_DATA = 0x03,
            }

            /// <summary>
            /// Command at payload[0] of every PacketC0; each reply value is its request plus one,
            /// which packetReceived matches.
            /// </summary>
            public enum Command : byte
            {
                CMDC0_GETTYPE = 0x03,
                CMDC0_REPLYTYPE = 0x04,
                CMDC0_POLL = 0x05,
                CMDC0_POLL_REPLY = 0x06,
                CMDC0_BE_DATA = 0x07,
                CMDC0_BE_DATA_REPLY = 0x08,
                CMDC0_BE_FILE_WRITE = 0x09,
                CMDC0_BE_FILE_WRITE_REPLY = 0x0A,
            }

            /// <summary>
            /// Used for receiving: state starts at CTRL_ID (0), so the first byte passed to parse
            /// is the one after the 0xC0 marker.
            /// </summary>
            public PacketC0(UtilsC0 utils)
            {
                this.utils = utils;
            }

            public PacketC0(UtilsC0 utils, byte[] payload)
            {
                // The body holds the payload plus three bytes (id, length, payload CRC), rounded
                // up to a multiple of 8. Because + binds tighter than &, this is (n + 10) & 0xF8.
                // A 4-byte payload gives 8, a 117-byte payload gives 120, and a 118-byte payload
                // gives 128, which throws.
                var payloadLength = payload.Length + 3 + 7 & 0xF8;
                if (payloadLength > maximalBodyLength)
                {
                    throw new ArgumentOutOfRangeException("payload", "payload must not be longer than 117 bytes");
                }
                this.utils = utils;
                this.CtrlId = defaultCtrlId;
                this.Dst = defaultDst;
                this.Len = (byte)payloadLength;
                this.payload = payload;
                updatePayload();
            }

            /// <summary>
            /// Must run again whenever payload changes, because body, bodyEncrypted and crc8 are
            /// all derived from it.
            /// </summary>
            public void updatePayload()
            {
                byte payloadLen = (byte)payload.Length;
                payloadCrc8 = utils.crc_dallas.Checksum(0, payload);

                var payloadLength = payload.Length + 3 + 7 & 0xF8;
                // Body layout: [0] packet id, [1] payload length, then the payload, then its
                // CRC-8, then random padding up to the rounded size.
                body = new byte[payloadLength];
                body[0] = pktId;
                body[1] = payloadLen;
                Buffer.BlockCopy(payload, 0, body, 2, payloadLen);
                body[payloadLen + 2] = payloadCrc8;

                Random rnd = new Random();

                // Fills the padding with random bytes from 0 to 254; for a 4-byte payload that is
                // one byte, at index 7.
                for(int i = payloadLen + 3; i < payloadLength; i++)
                {
                    body[i] = (byte)rnd.Next(0, 255);
                }

                // The outer CRC covers the encrypted bytes, so a receiver can reject a damaged
                // frame before decrypting it.
                bodyEncrypted = utils.encoder.Encode(body, utils.key, false);
                crc8 = utils.crc_dallas.Checksum(0, bodyEncrypted);
            }

            /// <summary>
            /// The id sits inside the encrypted body, so changing it forces re-encryption and a new
            /// outer CRC. body must already exist; that is the case after the sending constructor
            /// or updatePayload.
            /// </summary>
            public void setPktId(byte pktId)
            {
                this.pktId = pktId;
                this.body[0] = pktId;
                bodyEncrypted = utils.encoder.Encode(body, utils.key, false);
                crc8 = utils.crc_dallas.Checksum(0, bodyEncrypted);
            }

            public byte[] raw()
            {
                // Frame: 0xC0, CtrlId, Dst, body length, encrypted body, outer CRC-8. An 8-byte
                // body gives a 13-byte frame.
                byte[] result = new byte[bodyEncrypted.Length + 5];
                result[0] = MAGIC;
                result[1] = CtrlId;
                result[2] = Dst;
                result[3] = (byte)body.Length;
                Buffer.BlockCopy(bodyEncrypted, 0, result, 4, body.Length);
                result[4 + body.Length] = crc8;
                return result;
            }

            public int totalLength()
            {
                return Len + 5;
            }

            #region State Machine

            /// <summary>
            /// Returns true once the packet is finished either way: COMPLETED when both CRCs match,
            /// SKIP after a bad length or a failed check. After that, every byte leaves the state
            /// unchanged and returns true again.
            /// </summary>
            public bool parse(byte b)
            {
                switch(state)
                {
                    case State.CTRL_ID:
                        CtrlId = b;
                        state = State.DST;
                        break;
                    case State.DST:
                        Dst = b;
                        state = State.LEN;
                        break;
                    case State.LEN:
                        Len = b;
                        // Only nonzero multiples of 8 below 120 are accepted, matching the padded
                        // sizes the sender builds. For example 0x10 is taken, while 0x00 or 0x0C
                        // go to SKIP.
                        if((Len & 0x07) == 0 && 0 < Len && Len < maximalBodyLength)
                        {
                            bodyEncrypted = new byte[Len];
                            state = State.BODY;
                        }
                        else
                        {
                            state = State.SKIP;
                        }
                        break;
                    case State.BODY:
                        bodyEncrypted[receivedBodyLen++] = b;
                        if (receivedBodyLen == Len)
                        {
                            state = State.CRC8;
                        }
                        break;
                    case State.CRC8:
                        crc8 = b;
                        // SKIP is set first, so any check below that fails leaves the packet
                        // finished but not completed.
                        state = State.SKIP;
                        if (utils.crc_dallas.Checksum(0, bodyEncrypted) == crc8)
                        {
                            body = utils.decoder.Decode(bodyEncrypted, utils.key, false);
                            pktId = body[0];
                            byte payloadLen = body[1];
                            // Makes sure the payload and its CRC byte fit in the decrypted body.
                            // With a 16-byte body, payloadLen up to 13 passes, and body[payloadLen
                            // + 2] is then at most index 15.
                            if (payloadLen + 2 < body.Length)
                            {
                                payload = new byte[payloadLen];
                                Buffer.BlockCopy(body, 2, payload, 0, payloadLen);
                                payloadCrc8 = utils.crc_dallas.Checksum(0, payload);

                                    // The inner CRC over the extracted payload must match the byte
                                    // stored right after it in the body.
                                    if (payloadCrc8 == body[payloadLen + 2])
                                        state = State.COMPLETED;
                            }
                        }
                        break;
                }
                return state == State.COMPLETED || state == State.SKIP;
            }

            public bool completed()
            {
                return state == State.COMPLETED;
            }

            #endregion
        }
        #endregion

        /// <summary>
        /// Reader connection built on the C0 packet protocol: it frames and dispatches incoming
        /// packets, runs request and reply exchanges, polls for cards and offers property and
        /// firmware commands.
        /// </summary>
        public class CardReading : UsbReader.CardReading
        {
            /// <summary>
            /// The receive buffer is 100 bytes. A DataReceived call reads no more than fits from
            /// incomingPosition; the rest waits for the next call.
            /// </summary>
            static int incomingBufferSize = 100;
            /// <summary>
            /// Payload sizing for firmware chunks: 120 - 3 = 117 bytes, the largest payload the
            /// PacketC0 constructor accepts.
            /// </summary>
            static int maximalBodyLength = 120;
            int incomingPosition = 0;
            byte hardwareSupportedIdentifierTypes;
            byte[] incoming = new byte[incomingBufferSize];
            UtilsC0 utils = new UtilsC0();
            /// <summary>
            /// Candidate packets still waiting for bytes; they carry over between DataReceived
            /// calls.
            /// </summary>
            List<PacketC0> packets = new List<PacketC0>();
            /// <summary>
            /// Held for a whole exchange in sendPacketTask, so only one request is ever waiting for
            /// a reply.
            /// </summary>
            object commandLock = new object();
            object incomingLock = new object();
            /// <summary>
            /// Guards expectedTokenSource between the sending thread and packetReceived on the
            /// serial event thread.
            /// </summary>
            object expectedTokenSourceLock = new object();
            /// <summary>
            /// Incremented before each send; as a byte it wraps from 255 to 0.
            /// </summary>
            byte lastPktId;
            PacketC0 pktPoll;
            PacketC0 pktReply;
            /// <summary>
            /// Command that packetReceived must see at payload[0] to store a packet in pktReply.
            /// </summary>
            PacketC0.Command replyCommandExpected;
            CancellationTokenSource expectedTokenSource;
            Task pollTask;

            public CardReading(SerialPort port, UsbReader.UsbReaderType readerType) : 
                base(port, readerType)
            {
            }

            /// <summary>
            /// Clearing pktPoll ends the poll loop after its current iteration, and Wait blocks the
            /// finalizer thread until that happens.
            /// </summary>
            ~CardReading()
            {
                pktPoll = null;
                if (pollTask == null)
                {
                    return;
                }
                pollTask.Wait();
            }

            /// <summary>
            /// Ends the poll loop before the port is closed.
            /// </summary>
            public override void Close()
            {
                // The loop checks pktPoll before each send, so Wait returns after at most the
                // iteration already under way.
                pktPoll = null;
                try
                {
                    pollTask?.Wait();
                }
                catch (AggregateException)
                {
                    // The loop may have sent once more after the check and found pktPoll gone.
                }
                base.Close();
            }

            /// <summary>
            /// Feeds incoming[startPosition..stopPosition) to one candidate. On completion it
            /// dispatches the packet, clears every candidate and moves incomingPosition past the
            /// packet's last byte; when this happens in the first pass, the 0xC0 scan in
            /// DataReceived then starts after the packet. Returns true when the candidate finished,
            /// completed or skipped; false means it needs bytes from a later call.
            /// </summary>
            bool parse(PacketC0 packet, int startPosition, int stopPosition)
            {
                for (int i = startPosition; i < stopPosition; i++)
                {
                    if (packet.parse(incoming[i]))
                    {
                        if (packet.completed())
                        {
                            packetReceived(packet);
                            packets.Clear();
                            incomingPosition = i + 1;
                        }
                        return true;
                    }
                }
                return false;
            }

            protected override void DataReceived(object sender, SerialDataReceivedEventArgs e)
            {
                lock (incomingLock)
                {
                    // incomingPosition is 0 on entry because each call resets it at the end, so
                    // each call writes up to 100 bytes into the start of the buffer.
                    int bytesToRead = Math.Min(port.BytesToRead, incoming.Length - incomingPosition);
                    int stopPosition = incomingPosition + bytesToRead;
                    port.Read(incoming, incomingPosition, bytesToRead);
                    var stepBytesOnly = new byte[bytesToRead];
                    Buffer.BlockCopy(incoming, incomingPosition, stepBytesOnly, 0, bytesToRead);
                    Logger.Instance.Trace("{0} > {1}", port.PortName, BitConverter.ToString(stepBytesOnly).Replace("-", " "));

                    // Resumes candidates left from earlier calls. Finished ones are removed, and
                    // i-- keeps the index on the next item. The Count check covers the case where
                    // parse completed a packet and already cleared the list.
                    for (int i = 0; i < packets.Count; i++)
                    {
                        if (parse(packets[i], incomingPosition, stopPosition) && packets.Count > 0)
                        {
                            packets.RemoveAt(i--);
                        }
                    }

                    // Every 0xC0 byte opens a new candidate, including one inside another frame's
                    // encrypted body or CRC. Candidates that fail the length or CRC checks end in
                    // SKIP and are removed in the next call's first pass.
                    for (int i = incomingPosition; i < stopPosition; i++)
                    {
                        if (incoming[i] == PacketC0.MAGIC)
                        {
                            PacketC0 packet = new PacketC0(utils);
                            packets.Add(packet);
                            parse(packet, i + 1, stopPosition);
                        }
                    }
                    // Unfinished candidates keep their own state and need none of the old bytes,
                    // so the buffer is reused from the start.
                    incomingPosition = 0;
                }
            }

            /// <summary>
            /// Reply payload layout used here: [1] must be CTLC0_CARD_INFO, [2] a length that
            /// counts two header bytes plus the card value, [3] the card type, [4] flags, and from
            /// [5] the card value bytes.
            /// </summary>
            private void pollReplyReceived(PacketC0 pkt)
            {
                Logger.Instance.Trace("{0} > {1}", port.PortName, BitConverter.ToString(pkt.body).Replace("-", " "));
                // payload[0] was already matched to CMDC0_POLL_REPLY in packetReceived; at least
                // six bytes are needed to reach the first value byte.
                if (pkt.payload.Length <= 5 || (byte)PacketC0.Control.CTLC0_CARD_INFO != pkt.payload[1])
                    return;

                byte len = pkt.payload[2];
                // len must cover the two header bytes plus at least one value byte, and the
                // payload must hold indices 0 to len + 2. For example, len 7 needs a payload of at
                // least 10 bytes.
                if (len <= 2 || pkt.payload.Length < len + 3) return;

                // The card value is right-aligned into an 8-byte buffer, so the formats below can
                // index from the end whatever the value length. For example, len 7 gives 5 value
                // bytes, copied into value[3..7]; a longer value keeps its first 8 bytes.
                var valueLength = (byte)(len - 2);
                var type = (PacketC0.CardType)pkt.payload[3];
                byte flags = pkt.payload[4];

                byte[] value = new byte[8];
                var stCardNumber = "";

                Buffer.BlockCopy(pkt.payload, 5, value, Math.Max(0, value.Length - valueLength), Math.Min(value.Length, valueLength));

                // Maps the reader's card code to the parser's type, which selects the name prefix
                // from CardTypeStrings; codes not listed keep uctNone.
                UsbReader.USBZ2CardParser.USBZ2CardType intCardType = UsbReader.USBZ2CardParser.USBZ2CardType.uctNone;
                switch (type)
                {
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_ASK://EMMARINE
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_SRD://EM800
                        intCardType = UsbReader.USBZ2CardParser.USBZ2CardType.uctEmMarine;
                        break;
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_INR://INNAR
                        intCardType = UsbReader.USBZ2CardParser.USBZ2CardType.uctINNAR;
                        break;
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_SPP://SPP
                        intCardType = UsbReader.USBZ2CardParser.USBZ2CardType.uctSPP;
                        break;
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_HID://HID
                        intCardType = UsbReader.USBZ2CardParser.USBZ2CardType.uctHID;
                        break;
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_BLE://mobile ID
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_BEA:
                        intCardType = UsbReader.USBZ2CardParser.USBZ2CardType.uctMobileID;
                        break;
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_MIF://MIFARE
                        intCardType = UsbReader.USBZ2CardParser.USBZ2CardType.uctMifare;
                        break;
                }

                switch (type)
                {
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_ASK://EMMARINE
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_SRD://EM800
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_INR://INNAR
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_SPP://SPP
                        // The bracket holds value[3] and value[4] in hex, followed by value[5] in
                        // decimal and value[6..7] as a big-endian 16-bit number. Bytes 12 34 56 01
                        // 02 give "[1234] 086,00258".
                        stCardNumber = String.Format("{0}[{1:X2}{2:X2}] {3:D3},{4:D5}",
                            UsbReader.USBZ2CardParser.CardTypeStrings[(int)intCardType],
                            value[value.Length - 5],
                            value[value.Length - 4],
                            value[value.Length - 3],
                            (value[value.Length - 2] << 8) + value[value.Length - 1]);
                        break;
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_HID:
                        // Three hex bytes after a fixed "00", then the big-endian tail. Bytes 0A
                        // 0B 0C 01 00 give "[000A0B0C] 00256".
                        stCardNumber = String.Format("{0}[00{1:X2}{2:X2}{3:X2}] {4:D5}",
                            UsbReader.USBZ2CardParser.CardTypeStrings[(int)intCardType],
                            value[value.Length - 5],
                            value[value.Length - 4],
                            value[value.Length - 3],
                            (value[value.Length - 2] << 8) + value[value.Length - 1]);
                        break;
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_BLE://mobile ID
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_BEA:
                        // All eight bytes are shown in hex, including the leading zero bytes left
                        // by right-alignment: a 5-byte value begins with six zero digits.
                        stCardNumber = String.Format("{0}[{1}]", UsbReader.USBZ2CardParser.CardTypeStrings[(int)intCardType],
                            BitConverter.ToString(value).Replace("-", string.Empty));
                        break;
                    case PacketC0.CardType.RS_PRO_CARD_TYPE_MIF: //MIFARE
                        // Arguments 5 and 6 are each used twice. The hex part shows value[1..5]
                        // and the 16-bit tail as four hex digits; the decimal part shows value[5]
                        // and the same tail.
                        stCardNumber = String.Format("{0}[{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X4}] {5:D3},{6:D5}",
                            UsbReader.USBZ2CardParser.CardTypeStrings[(int)intCardType],
                            value.Length < 7 ? 0 : value[value.Length - 7],
                            value.Length < 6 ? 0 : value[value.Length - 6],
                            value[value.Length - 5],
                            value[value.Length - 4],
                            value[value.Length - 3],
                            (value[value.Length - 2] << 8) + value[value.Length - 1]);
                        break;
                }

                // Card types with no formatting case, such as RS_PRO_CARD_TYPE_UNK, leave the
                // string empty and raise no event.
                if (stCardNumber != "")
                {
                    Logger.Instance.Trace(stCardNumber);
                    Console.WriteLine(stCardNumber);
                    CardCodeAcquired(stCardNumber);
                }
            }

            /// <summary>
            /// Runs on the serial event thread. A packet is kept only if payload[0] equals the
            /// command the current request expects; other packets are ignored. The outer null test
            /// skips the lock when no request is waiting. The inner test repeats it under the lock,
            /// because sendPacketTask clears the field under the same lock after its wait.
            /// </summary>
            private void packetReceived(PacketC0 pkt)
            {
                if (pkt.payload.Length != 0 && (byte)replyCommandExpected == pkt.payload[0])
                {
                    pktReply = pkt;
                    if (expectedTokenSource != null)
                    {
                        lock (expectedTokenSourceLock)
                        {
                            if (expectedTokenSource == null)
                            {
                                return;
                            }
                            expectedTokenSource.Cancel();
                        }
                    }
                }
            }


            /// <summary>
            /// This runs only once. The loop sends a poll packet every cycle and waits up
            /// to 500 ms for each poll reply. After a reply it sleeps 250 ms; after a timeout it
            /// resends at once.
            /// </summary>
            public void StartPoll()
            {
                if (pollTask == null)
                {
                    byte onlineIndication = Settings.Instance.UsbMiniReaderOnlineIndication;
                    byte dontTouchOtherIndications = 0xFF;
                    // Poll payload: command, the online indication from settings, 0xFF, 0x00. The
                    // packet is built once and reused, and sendPacketTask gives it a new id on
                    // each send.
                    pktPoll = new PacketC0(utils, new byte[] { (byte)PacketC0.Command.CMDC0_POLL, onlineIndication, dontTouchOtherIndications, 0x00 });
                    pollTask = Task.Run(() =>
                    {
                        PacketC0 reply;
                        // pktPoll works as the stop flag: Close and the finalizer set it to null.
                        while (pktPoll != null)
                        {
                            // Blocks this pool thread until the exchange ends; a null reply means
                            // no matching reply arrived in 500 ms, or the port was not open.
                            reply = sendPacketTask(pktPoll, PacketC0.Command.CMDC0_POLL_REPLY, 500).Result;
                            if (reply != null)
                            {
                                pollReplyReceived(reply);
                                Thread.Sleep(250);
                            }
                        }
                    });
                }
            }

            /// <summary>
            /// Runs one request and reply exchange on a pool thread. The result is the matching
            /// reply, or null if the port is not open or nothing matched within timeout
            /// milliseconds (0 means 2000). Exceptions from the port write are not caught here and
            /// surface through the task.
            /// </summary>
            private Task<PacketC0> sendPacketTask(PacketC0 pktRequest, PacketC0.Command replyCommandExpected, int timeout = 0)
            {
                if (timeout == 0)
                {
                    timeout = 2000;
                }
                return Task.Run(() =>
                {
                    lock (commandLock)
                    {
                        if (port?.IsOpen != true)
                        {
                            return null;
                        }

                        // Set before writing, so a reply that arrives right after Write is matched
                        // and kept.
                        this.replyCommandExpected = replyCommandExpected;
                        pktReply = null;

                        // setPktId re-encrypts the body, so the raw bytes must be taken after it.
                        pktRequest.setPktId(++lastPktId);
                        var raw = pktRequest.raw();

                        port.Write(raw, 0, raw.Length);
                        Logger.Instance.Trace("{0} < {1} < {2}", port.PortName, BitConverter.ToString(raw).Replace("-", " "), BitConverter.ToString(pktRequest.body).Replace("-", " "));

                        // The wait ends when CancelAfter fires at the timeout or when
                        // packetReceived cancels early. Either way pktReply is returned, so it
                        // stays null unless a matching reply was stored.
                        CancellationTokenSource expectedTokenSource = new CancellationTokenSource();
                        expectedTokenSource.CancelAfter(timeout);

                        lock (expectedTokenSourceLock)
                        {
                            this.expectedTokenSource = expectedTokenSource;
                        }
                        this.expectedTokenSource.Token.WaitHandle.WaitOne();
                        // Cleared under the lock before Dispose, so packetReceived cannot cancel a
                        // source that has been disposed.
                        lock (expectedTokenSourceLock)
                        {
                            this.expectedTokenSource = null;
                        }

                        expectedTokenSource.Dispose();

                        return pktReply;
                    }
                });
            }

            /// <summary>
            /// Turns any failure of the exchange into null; callers block on Result and treat null
            /// as no response.
            /// </summary>
            private async Task<PacketC0> sendPacket(PacketC0 pktRequest, PacketC0.Command replyCommandExpected, int timeout = 0)
            {

                try
                {
                    return await sendPacketTask(pktRequest, replyCommandExpected, timeout);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            #region Async Methods

            /// <summary>
            /// Sends CMDC0_GETTYPE. A reply needs at least 11 payload bytes: bytes 1 and 2 hold a
            /// little-endian model code, 3 and 4 the version, 5 to 10 the serial. With no reply or
            /// a short one the outputs stay empty, hardwareSupportedIdentifierTypes stays 0 and
            /// polling is not started.
            /// </summary>
            public void GetVersion(out string model, out string serial, out string version)
            {
                model = "";
                serial = "";
                version = "";
                hardwareSupportedIdentifierTypes = 0;
                byte[] payload = { (byte)PacketC0.Command.CMDC0_GETTYPE };
                PacketC0 pktRequest = new PacketC0(utils, payload);
                PacketC0 pktReply = sendPacket(pktRequest, PacketC0.Command.CMDC0_REPLYTYPE).Result;
                if (pktReply != null)
                {
                    if (pktReply.payload?.Length >= 4 + 7)
                    {
                        // Low byte first: bytes 0x62 0x02 give 0x0262, which is 610.
                        int code = (pktReply.payload[1] | (pktReply.payload[2] << 8));
                        switch (code)
                        {
                            case 608:
                                model = "U-Prox Maxi MF BLE";
                                hardwareSupportedIdentifierTypes = 0x3f;
                                break;
                            case 610:
                                model = "U-Prox Mini BLE";
                                hardwareSupportedIdentifierTypes = 0x1b;
                                break;
                            case 612:
                                model = "U-Prox Mini MF BLE";
                                hardwareSupportedIdentifierTypes = 0x2c;
                                break;
                            case 613:
                                model = "U-Prox MF BLE OEM";
                                hardwareSupportedIdentifierTypes = 0x2c;
                                break;
                            case 615:
                                model = "U-Prox Mini MF BLE Combo";
                                hardwareSupportedIdentifierTypes = 0x3f;
                                break;
                            case 616:
                                model = "RAFB-08";
                                hardwareSupportedIdentifierTypes = 0x1b;
                                break;
                            case 618:
                                model = "U-Prox Maxi";
                                hardwareSupportedIdentifierTypes = 0x3f;
                                break;
                            case 619:
                                model = "U-Prox Mini Combi";
                                hardwareSupportedIdentifierTypes = 0x3f;
                                break;
                            default:
                                // Unknown codes keep hardwareSupportedIdentifierTypes at 0 and
                                // show the code as four hex digits.
                                model = string.Format("U-Prox Reader {0:X4}", code);
                                break;
                        }

                        // Minor version padded to two digits: bytes 2 and 5 give "2.05".
                        version = string.Format("{0}.{1:D2}", pktReply.payload[3], pktReply.payload[4]);
                        serial = string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", pktReply.payload[5], pktReply.payload[6], pktReply.payload[7], pktReply.payload[8], pktReply.payload[9], pktReply.payload[10]);

                        // StartPoll does nothing if the loop already runs, so repeated GetVersion
                        // calls start only one loop.
                        StartPoll();
                    }
                }
            }

            /// <summary>
            /// Request [CMDC0_BE_DATA, CMDBE_PROPERTY_READ, property]. The reply must echo
            /// CMDBE_PROPERTY_READ_REPLY and the property at bytes 1 and 2, and the data starts at
            /// byte 4, so minLength 2 needs at least 6 payload bytes. No reply throws
            /// ReaderDoesNotRespond; a malformed reply throws InvalidReaderResponse with a hex
            /// dump.
            /// </summary>
            public byte[] readProperty(PacketBE.Property property, byte minLength)
            {
                byte[] payload = { (byte)PacketC0.Command.CMDC0_BE_DATA, (byte)PacketBE.Command.CMDBE_PROPERTY_READ, (byte)property };
                PacketC0 pktRequest = new PacketC0(utils, payload);
                PacketC0 pktReply = sendPacket(pktRequest, PacketC0.Command.CMDC0_BE_DATA_REPLY).Result;
                if (pktReply == null)
                {
                    throw new Interface.Error(Interface.Error.Codes.ReaderDoesNotRespond);
                }
                if (pktReply.payload.Length < 4
                    || pktReply.payload[1] != (byte)PacketBE.Command.CMDBE_PROPERTY_READ_REPLY
                    || pktReply.payload[2] != (byte)property
                    || pktReply.payload.Length < minLength + 4)
                {
                    throw new Interface.Error(Interface.Error.Codes.InvalidReaderResponse, BitConverter.ToString(pktReply.payload).Replace("-", " "));
                }

                byte[] result = new byte[pktReply.payload.Length - 4];
                Buffer.BlockCopy(pktReply.payload, 4, result, 0, result.Length);
                return result;
            }

            /// <summary>
            /// Request [CMDC0_BE_DATA, CMDBE_PROPERTY_WRITE, property, data]. Data longer than 114
            /// bytes makes the PacketC0 constructor throw. A missing or mismatched reply throws
            /// ReaderDoesNotRespond, and a status byte 3 other than Success throws
            /// InvalidReaderResponse.
            /// </summary>
            public void writeProperty(PacketBE.Property property, byte[] data)
            {
                byte[] payload = new byte[data.Length + 3];
                payload[0] = (byte)PacketC0.Command.CMDC0_BE_DATA;
                payload[1] = (byte)PacketBE.Command.CMDBE_PROPERTY_WRITE;
                payload[2] = (byte)property;
                Buffer.BlockCopy(data, 0, payload, 3, data.Length);

                PacketC0 pktRequest = new PacketC0(utils, payload);
                PacketC0 pktReply = sendPacket(pktRequest, PacketC0.Command.CMDC0_BE_DATA_REPLY).Result;
                if (pktReply == null || pktReply.payload.Length < 5
                    || pktReply.payload[1] != (byte)PacketBE.Command.CMDBE_PROPERTY_WRITE_REPLY
                    || pktReply.payload[2] != (byte)property)
                {
                    throw new Interface.Error(Interface.Error.Codes.ReaderDoesNotRespond);
                }
                if (pktReply.payload[3] != (byte)PacketBE.Result.Success)
                {
                    throw new Interface.Error(Interface.Error.Codes.InvalidReaderResponse, BitConverter.ToString(pktReply.payload).Replace("-", " "));
                }

            }

            /// <summary>
            /// Returns the value cached by the last GetVersion without talking to the device.
            /// </summary>
            public byte GetHardwareSupportedTypes()
            {
                return this.hardwareSupportedIdentifierTypes;
            }

            public byte GetSupportedTypes()
            {
                var data = readProperty(PacketBE.Property.PROPERTY_ID_READER_CAPABILITY, 1);
                return data[0];
            }

            public void SetSupportedIdentifierTypes(byte flags)
            {
                writeProperty(PacketBE.Property.PROPERTY_ID_READER_CAPABILITY, new byte[] { flags });
            }

            public byte GetOutputInterface()
            {
                var data = readProperty(PacketBE.Property.PROPERTY_ID_READER_INTERFACE, 1);
                return data[0];
            }

            public void SetOutputInterface(byte readerInterface)
            {
                writeProperty(PacketBE.Property.PROPERTY_ID_READER_INTERFACE, new byte[] { readerInterface });
            }

            #region Facility Code

            /// <summary>
            /// Reply data is [flag, code]. Anything but the Used flag returns 0, so 0 stands for no
            /// facility code.
            /// </summary>
            public byte GetFacilityCode()
            {
                byte[] data = readProperty(PacketBE.Property.PROPERTY_ID_FACILITY_CODE, 2);
                if ((PacketBE.FacilityCodeFlags)data[0] != PacketBE.FacilityCodeFlags.Used)
                {
                    return 0x00;
                }
                return data[1];
            }

            public void SetFacilityCode(byte facilityCode)
            {
                // 0 is written with the Unused flag and any other value with Used, so
                // GetFacilityCode returns what was set.
                writeProperty(PacketBE.Property.PROPERTY_ID_FACILITY_CODE, new byte[] { facilityCode == 0x00 ? (byte)PacketBE.FacilityCodeFlags.Unused : (byte)PacketBE.FacilityCodeFlags.Used, facilityCode });
            }

            #endregion

            #region BLE Encryption

            public bool IsBleEncryptionEnabled()
            {
                var data = readProperty(PacketBE.Property.PROPERTY_ID_ACCESS_ID_ENCRYPTION_KEY, 4);
                // Any nonzero byte among the first four of the property counts as enabled.
                return data[0] != 0x00 || data[1] != 0x00 || data[2] != 0x00 || data[3] != 0x00;
            }

            public void SetBleEncryptionKey(System.UInt32 key)
            {
                // BitConverter.GetBytes gives the four bytes in the machine's byte order,
                // little-endian on x86 and x64.
                writeProperty(PacketBE.Property.PROPERTY_ID_ACCESS_ID_ENCRYPTION_KEY, BitConverter.GetBytes(key));
            }

            #endregion

            public void GetIndication(out byte waitIndicationExternal, out byte waitIndicationInitial, out byte readIndication, out byte readIndicationTime)
            {
                // The four data bytes map in order to the four outputs; SetIndication writes them
                // in the same order.
                var data = readProperty(PacketBE.Property.PROPERTY_ID_INDICATION, 4);
                waitIndicationExternal = data[0];
                waitIndicationInitial = data[1];
                readIndication = data[2];
                readIndicationTime = data[3];
            }

            public void SetIndication(byte waitIndicationExternal, byte waitIndicationInitial, byte readIndication, byte readIndicationTime)
            {
                writeProperty(PacketBE.Property.PROPERTY_ID_INDICATION, new byte[] { waitIndicationExternal, waitIndicationInitial, readIndication, readIndicationTime });
            }

            /// <summary>
            /// Works in two phases. A CMDBE_FILE_WRITE announcement carries the total length, then
            /// the image goes out in chunks with CMDC0_BE_FILE_WRITE, each checked before the next
            /// is sent. Any missing, mismatched or failed reply throws and stops the upload at that
            /// chunk.
            /// </summary>
            public void UploadFirmware(byte[] firmware)
            {
                byte[] payload = { (byte)PacketC0.Command.CMDC0_BE_DATA, (byte)PacketBE.Command.CMDBE_FILE_WRITE, 0, 0, 0, 0 };
                // The length fills payload[2..5] in the machine's byte order.
                Buffer.BlockCopy(BitConverter.GetBytes(firmware.Length), 0, payload, 2, 4);
                PacketC0 pktRequest = new PacketC0(utils, payload);
                PacketC0 pktReply = sendPacket(pktRequest, PacketC0.Command.CMDC0_BE_DATA_REPLY).Result;
                if (pktReply == null)
                {
                    throw new Interface.Error(Interface.Error.Codes.ReaderDoesNotRespond);
                }
                if (pktReply.payload.Length < 3
                    || pktReply.payload[1] != (byte)PacketBE.Command.CMDBE_FILE_WRITE_REPLY
                    || pktReply.payload[2] != (byte)PacketBE.Result.Success)
                {
                    throw new Interface.Error(Interface.Error.Codes.InvalidReaderResponse, BitConverter.ToString(pktReply.payload).Replace("-", " "));
                }

                // Chunk payload layout: [0] command, [1..4] offset, [5..] data, so each chunk
                // carries up to 117 - 5 = 112 firmware bytes.
                pktRequest = new PacketC0(utils, new byte[maximalBodyLength - 3]);
                pktRequest.payload[0] = (byte)PacketC0.Command.CMDC0_BE_FILE_WRITE;
                // A 300-byte image is sent at offsets 0, 112 and 224, and the last chunk holds 76
                // bytes.
                for (int offset = 0; offset < firmware.Length; offset += pktRequest.payload.Length - 5)
                {
                    int length = Math.Min(pktRequest.payload.Length - 5, firmware.Length - offset);
                    Buffer.BlockCopy(BitConverter.GetBytes(offset), 0, pktRequest.payload, 1, 4);
                    Buffer.BlockCopy(firmware, offset, pktRequest.payload, 5, length);
                    // Only the last short chunk shrinks the payload, here to 76 + 5 = 81 bytes;
                    // the following step adds 76 to the offset, which reaches firmware.Length and
                    // ends the loop.
                    if (length + 5 < pktRequest.payload.Length)
                    {
                        Array.Resize(ref pktRequest.payload, length + 5);
                    }
                    // Rebuilds and re-encrypts the body from the changed payload; sendPacketTask
                    // assigns the id.
                    pktRequest.updatePayload();
                    pktReply = sendPacket(pktRequest, PacketC0.Command.CMDC0_BE_FILE_WRITE_REPLY).Result;
                    if (pktReply == null)
                    {
                        throw new Interface.Error(Interface.Error.Codes.ReaderDoesNotRespond);
                    }

                    bool replyValid = false;
                    bool crcValid = false;

                    if (pktReply.payload.Length >= 7)
                    {
                        // Reply bytes 1 to 4 are compared with the chunk offset. Bytes 5 and 6
                        // hold a CRC16 that is checked against the sent chunk.
                        int replyOffset = BitConverter.ToInt32(pktReply.payload, 1);
                        if (offset == replyOffset)
                        {
                            replyValid = true;
                            ushort crc16 = Utils.CRC16.Checksum(0, firmware, offset, length);
                            ushort replyCrc16 = BitConverter.ToUInt16(pktReply.payload, 5);
                            crcValid = crc16 == replyCrc16;
                        }
                    }

                    // A short reply or a wrong offset counts as an invalid response before the CRC
                    // is considered; a CRC mismatch throws FirmwareUploadError with the chunk
                    // offset.
                    if (!replyValid)
                    {
                        throw new Interface.Error(Interface.Error.Codes.InvalidReaderResponse, BitConverter.ToString(pktReply.payload).Replace("-", " "));
                    }

                    if (!crcValid)
                    {
                        throw new Interface.Error(Interface.Error.Codes.FirmwareUploadError, offset.ToString());
                    }
                }

            }
            #endregion
        }
    }
}
