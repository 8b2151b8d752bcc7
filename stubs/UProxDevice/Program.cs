// Stand-in of a U-Prox USB card reader: it opens the device end of a socat pty pair and answers
// the C0/BE protocol with the service's own packet code, GOST coders and CRCs. Its model code,
// version, serial and engineer access code come from the command line; each line typed on its
// standard input ("TYPE VALUE" in hex, as "06 04A1B2C3D4E5F6") is a card that its next poll
// reply carries; it ends with its standard input. Properties live in memory; writes other than
// the engineer access code answer AccessDenied until the right code was written.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ralnono.Desktop.Application;
using Utils;
using C0 = Ralnono.Desktop.Application.UsbReaderMini.PacketC0;
using BE = Ralnono.Desktop.Application.UsbReaderMini.PacketBE;

class Program
{
    static readonly ConcurrentQueue<byte[]> cards = new ConcurrentQueue<byte[]>();
    static readonly Dictionary<BE.Property, byte[]> properties = new Dictionary<BE.Property, byte[]>
    {
        { BE.Property.PROPERTY_ID_READER_INTERFACE, new byte[1] },
        { BE.Property.PROPERTY_ID_ACCESS_ID_ENCRYPTION_KEY, new byte[4] },
        { BE.Property.PROPERTY_ID_READER_CAPABILITY, new byte[1] },
        { BE.Property.PROPERTY_ID_INDICATION, new byte[4] },
        { BE.Property.PROPERTY_ID_FACILITY_CODE, new byte[2] },
    };
    static byte[] typeReply, accessCode, file;
    static bool authorized;
    static int received, chunks;

    static byte[] Hex(string text)
    {
        return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).ToArray();
    }

    /// <summary>
    /// Arguments: the pty, the model code, the version ("1.05"), the serial ("0A:1B:2C:3D:4E:5F")
    /// and the engineer access code, all but the pty decimal.
    /// </summary>
    static void Main(string[] args)
    {
        ushort model = ushort.Parse(args[1]);
        string[] version = args[2].Split('.');
        typeReply = new byte[] { (byte)C0.Command.CMDC0_REPLYTYPE, (byte)model, (byte)(model >> 8), byte.Parse(version[0]), byte.Parse(version[1]) }
            .Concat(Hex(args[3].Replace(":", ""))).ToArray();
        accessCode = BitConverter.GetBytes(uint.Parse(args[4]));
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] card = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (card.Length == 2)
                {
                    cards.Enqueue(Hex(card[0]).Concat(Hex(card[1])).ToArray());
                }
            }
            Environment.Exit(0);
        }) { IsBackground = true }.Start();

        var utils = new UsbReaderMini.UtilsC0();
        using (var input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
        using (var output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
        {
            Console.WriteLine("U-Prox stand-in on {0}", args[0]);
            byte[] request;
            while ((request = Receive(input, utils)) != null)
            {
                byte[] reply = Answer(request);
                if (reply != null)
                {
                    byte[] raw = new C0(utils, reply).raw();
                    output.Write(raw, 0, raw.Length);
                    output.Flush();
                }
            }
        }
    }

    static byte[] Read(Stream input, int count)
    {
        var data = new byte[count];
        for (int done = 0, n; done < count; done += n)
        {
            if ((n = input.Read(data, done, count - done)) <= 0)
            {
                throw new EndOfStreamException();
            }
        }
        return data;
    }

    /// <summary>
    /// The payload of the next good frame: magic, control id, destination, body length, the
    /// encrypted body (packet id, payload length, payload, payload CRC8, padding) and its CRC8.
    /// Bodies up to 120 bytes, the largest the service sends.
    /// </summary>
    static byte[] Receive(Stream input, UsbReaderMini.UtilsC0 utils)
    {
        int b;
        while ((b = input.ReadByte()) >= 0)
        {
            if (b != C0.MAGIC)
            {
                continue;
            }
            byte[] header = Read(input, 3);
            byte[] body = Read(input, header[2]);
            if (utils.crc_dallas.Checksum(0, body) != Read(input, 1)[0])
            {
                continue;
            }
            byte[] plain = utils.decoder.Decode(body, utils.key, false);
            byte[] payload = plain.Skip(2).Take(plain[1]).ToArray();
            if (plain[1] + 3 <= plain.Length && utils.crc_dallas.Checksum(0, payload) == plain[plain[1] + 2])
            {
                return payload;
            }
        }
        return null;
    }

    static byte[] Answer(byte[] request)
    {
        switch ((C0.Command)request[0])
        {
            case C0.Command.CMDC0_GETTYPE:
                return typeReply;
            case C0.Command.CMDC0_POLL:
                byte[] card;
                if (!cards.TryDequeue(out card))
                {
                    return new byte[] { (byte)C0.Command.CMDC0_POLL_REPLY, 0x00 };
                }
                // Type, no flags, then the value; the length counts type and flags too.
                return new byte[] { (byte)C0.Command.CMDC0_POLL_REPLY, (byte)C0.Control.CTLC0_CARD_INFO, (byte)(card.Length + 1), card[0], 0x00 }.Concat(card.Skip(1)).ToArray();
            case C0.Command.CMDC0_BE_DATA:
                return Data(request);
            case C0.Command.CMDC0_BE_FILE_WRITE:
                int offset = BitConverter.ToInt32(request, 1);
                Buffer.BlockCopy(request, 5, file, offset, request.Length - 5);
                ushort crc = CRC16.Checksum(0, request, 5);
                received += request.Length - 5;
                Console.WriteLine("file chunk {0}: offset {1}, {2} bytes, CRC16 {3:X4}", ++chunks, offset, request.Length - 5, crc);
                if (received == file.Length)
                {
                    Console.WriteLine("file received: {0} bytes in {1} chunks, CRC16 {2:X4}", file.Length, chunks, CRC16.Checksum(0, file));
                }
                return new byte[] { (byte)C0.Command.CMDC0_BE_FILE_WRITE_REPLY }.Concat(BitConverter.GetBytes(offset)).Concat(BitConverter.GetBytes(crc)).ToArray();
        }
        return null;
    }

    static byte[] Data(byte[] request)
    {
        var reply = new List<byte> { (byte)C0.Command.CMDC0_BE_DATA_REPLY };
        var property = (BE.Property)request[2];
        switch ((BE.Command)request[1])
        {
            case BE.Command.CMDBE_PROPERTY_READ:
                byte[] value;
                bool known = properties.TryGetValue(property, out value);
                reply.AddRange(new[] { (byte)BE.Command.CMDBE_PROPERTY_READ_REPLY, (byte)property, (byte)(known ? BE.Result.Success : BE.Result.UnknownProperty) });
                reply.AddRange(value ?? new byte[0]);
                break;
            case BE.Command.CMDBE_PROPERTY_WRITE:
                byte[] data = request.Skip(3).ToArray();
                BE.Result result;
                if (property == BE.Property.PROPERTY_ID_ENGINEER_ACCESS_CODE)
                {
                    authorized = data.SequenceEqual(accessCode);
                    result = authorized ? BE.Result.Success : BE.Result.AccessDenied;
                }
                else if (!properties.ContainsKey(property))
                {
                    result = BE.Result.UnknownProperty;
                }
                else
                {
                    result = authorized ? BE.Result.Success : BE.Result.AccessDenied;
                    if (authorized)
                    {
                        properties[property] = data;
                    }
                }
                reply.AddRange(new[] { (byte)BE.Command.CMDBE_PROPERTY_WRITE_REPLY, (byte)property, (byte)result });
                reply.AddRange(data);
                break;
            case BE.Command.CMDBE_FILE_WRITE:
                file = new byte[BitConverter.ToInt32(request, 2)];
                received = chunks = 0;
                reply.AddRange(new[] { (byte)BE.Command.CMDBE_FILE_WRITE_REPLY, (byte)BE.Result.Success });
                break;
        }
        return reply.ToArray();
    }
}
