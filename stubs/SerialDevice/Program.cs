// Stand-in for a serial device on the far end of a pty (a device, not rebuilt), of one of two kinds:
// "raw" speaks the byte protocol of UpdateForm's scanner and SerialUploader; "rdm" answers RDM
// discovery, DEVICE_INFO and the bootloader commands. Each is silent to the other kind's messages
// and writes the firmware image it receives to OUTPUT. Usage: mono SerialDevice.exe raw|rdm PTY OUTPUT
using System;
using System.IO;
using System.Text;
using Protocol = RdmProgrammer.RdmProgrammer;
using RdmProgrammer.ISP;

namespace SerialDeviceStandIn
{
    static class Program
    {
        private static readonly byte[] Uid = { 0x12, 0x34, 0x00, 0x00, 0x00, 0x42 };
        private static FileStream port;
        private static FileStream reply;
        private static string output;

        static void Main(string[] args)
        {
            output = args[2];
            port = new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            reply = new FileStream(args[1], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            if (args[0] == "raw")
            {
                Raw();
            }
            else
            {
                Rdm();
            }
        }

        private static byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = port.Read(bytes, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return bytes;
        }

        private static void Write(params byte[] bytes)
        {
            reply.Write(bytes, 0, bytes.Length);
            reply.Flush();
        }

        private static void Raw()
        {
            while (true)
            {
                int command = port.ReadByte();
                if (command == '-')
                {
                    Write((byte)'+');
                }
                else if (command == '?')
                {
                    Write(BitConverter.GetBytes(268435713u));
                }
                else if (command == 'v')
                {
                    // Version 2.1.0, bytes 1 to 3 in reverse order.
                    Write(0, 0, 1, 2);
                }
                else if (command == 'n')
                {
                    byte[] serialNumber = new byte[14];
                    Encoding.ASCII.GetBytes("NTX00042").CopyTo(serialNumber, 0);
                    Write(serialNumber);
                }
                else if (command == 'e')
                {
                    File.WriteAllBytes(output, new byte[0]);
                    Write((byte)'1');
                }
                else if (command == 'f')
                {
                    byte[] packet = Read(140);
                    using (FileStream file = new FileStream(output, FileMode.Append))
                    {
                        file.Write(packet, 0, packet.Length);
                    }
                    Write((byte)'1');
                }
                else if (command == Protocol.StartCode)
                {
                    // An RDM message is passed over whole: sub-start code, length, rest, checksum.
                    byte[] head = Read(2);
                    Read(head[1] - 1);
                }
                else if (command < 0)
                {
                    return;
                }
            }
        }

        private static long ToNumber(byte[] bytes, int offset)
        {
            long number = 0;
            for (int i = 0; i < 6; i++)
            {
                number = (number << 8) | bytes[offset + i];
            }
            return number;
        }

        private static void Rdm()
        {
            bool muted = false;
            while (true)
            {
                int start = port.ReadByte();
                if (start < 0)
                {
                    return;
                }
                if (start != Protocol.StartCode)
                {
                    continue;
                }
                byte[] head = Read(2);
                byte[] frame = new byte[head[1] + 2];
                frame[0] = Protocol.StartCode;
                head.CopyTo(frame, 1);
                Read(frame.Length - 3).CopyTo(frame, 3);
                if (frame.Length < 26 || Protocol.Checksum(frame, frame[2]) != ((frame[frame.Length - 2] << 8) | frame[frame.Length - 1]))
                {
                    continue;
                }
                long destination = ToNumber(frame, 3);
                bool forMe = destination == ToNumber(Uid, 0);
                byte commandClass = frame[20];
                ushort pid = (ushort)((frame[21] << 8) | frame[22]);
                byte[] data = new byte[frame[23]];
                Array.Copy(frame, 24, data, 0, data.Length);
                if (commandClass == Protocol.DiscoveryCommand && pid == Protocol.DiscUniqueBranch)
                {
                    long uid = ToNumber(Uid, 0);
                    if (!muted && data.Length == 12 && ToNumber(data, 0) <= uid && uid <= ToNumber(data, 6))
                    {
                        Write(DiscoveryReply());
                    }
                }
                else if (commandClass == Protocol.DiscoveryCommand && pid == Protocol.DiscMute && forMe)
                {
                    muted = true;
                    Respond(frame, new byte[2]);
                }
                else if (commandClass == Protocol.DiscoveryCommand && pid == Protocol.DiscUnMute)
                {
                    muted = false;
                    if (forMe)
                    {
                        Respond(frame, new byte[2]);
                    }
                }
                else if (forMe && commandClass == Protocol.GetCommand && pid == Protocol.DeviceInfo)
                {
                    // Protocol 1.0, model 0x1234, software version 1.2.3 in bytes 7 to 9.
                    byte[] info = new byte[19];
                    info[0] = 1;
                    info[2] = 0x12;
                    info[3] = 0x34;
                    info[7] = 1;
                    info[8] = 2;
                    info[9] = 3;
                    Respond(frame, info);
                }
                else if (forMe && commandClass == Protocol.SetCommand && (pid == BootloaderPid.EnterBootloader || pid == BootloaderPid.ExitBootloader))
                {
                    Respond(frame, new byte[0]);
                }
                else if (forMe && commandClass == Protocol.SetCommand && pid == BootloaderPid.EraseFlash)
                {
                    File.WriteAllBytes(output, new byte[0]);
                    Respond(frame, new byte[0]);
                }
                else if (forMe && commandClass == Protocol.SetCommand && pid == BootloaderPid.WriteBlock)
                {
                    using (FileStream file = new FileStream(output, FileMode.Append))
                    {
                        file.Write(data, 0, data.Length);
                    }
                    Respond(frame, new byte[0]);
                }
            }
        }

        private static void Respond(byte[] request, byte[] data)
        {
            byte[] controller = new byte[6];
            Array.Copy(request, 9, controller, 0, 6);
            ushort pid = (ushort)((request[21] << 8) | request[22]);
            Write(Protocol.Frame(controller, Uid, request[15], 0, (byte)(request[20] + 1), pid, data));
        }

        /// <summary>
        /// Preamble, delimiter, then the UID and its checksum with each byte sent as (b | 0xAA),
        /// (b | 0x55).
        /// </summary>
        private static byte[] DiscoveryReply()
        {
            byte[] reply = new byte[24];
            for (int i = 0; i < 7; i++)
            {
                reply[i] = 0xFE;
            }
            reply[7] = 0xAA;
            int sum = 0;
            for (int i = 0; i < 6; i++)
            {
                reply[8 + 2 * i] = (byte)(Uid[i] | 0xAA);
                reply[9 + 2 * i] = (byte)(Uid[i] | 0x55);
                sum += reply[8 + 2 * i] + reply[9 + 2 * i];
            }
            reply[20] = (byte)((sum >> 8) | 0xAA);
            reply[21] = (byte)((sum >> 8) | 0x55);
            reply[22] = (byte)(sum | 0xAA);
            reply[23] = (byte)(sum | 0x55);
            return reply;
        }
    }
}
