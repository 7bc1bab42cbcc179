// Replacement for the device maker's RDM programming library, which no registry serves. Only the
// members UpdateForm calls, doing E1.20 RDM framing as plain bytes on a serial port.
using System;
using System.IO.Ports;

namespace RdmProgrammer.ISP
{
    /// <summary>
    /// Manufacturer-specific parameter ids of the bootloader (in-system programming).
    /// </summary>
    public static class BootloaderPid
    {
        public const ushort EnterBootloader = 0x8F01;
        public const ushort EraseFlash = 0x8F02;
        public const ushort WriteBlock = 0x8F03;
        public const ushort ExitBootloader = 0x8F04;
    }
}

namespace RdmProgrammer
{
    public class RdmResponse
    {
        public byte[] ParameterData { get; set; }
    }

    public static class RdmProgrammer
    {
        public enum MuteResponse
        {
            Success,
            MultipleResponses,
            NoResponse
        }

        internal const byte StartCode = 0xCC;
        internal const byte DiscoveryCommand = 0x10;
        internal const byte GetCommand = 0x20;
        internal const byte SetCommand = 0x30;
        internal const ushort DiscUniqueBranch = 0x0001;
        internal const ushort DiscMute = 0x0002;
        internal const ushort DiscUnMute = 0x0003;
        internal const ushort DeviceInfo = 0x0060;

        private static readonly byte[] BroadcastUid = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        private static readonly byte[] ControllerUid = { 0x7F, 0xF0, 0x00, 0x00, 0x00, 0x01 };

        private static SerialPort port;
        private static byte[] currentUid = new byte[6];
        private static byte transactionNumber;

        public static bool OpenSerialPort(string portName, int retries)
        {
            CloseSerialPort();
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.Two);
            port.ReadTimeout = 500;
            for (int i = 0; i < retries; i++)
            {
                try
                {
                    port.Open();
                    port.DiscardInBuffer();
                    return true;
                }
                catch (Exception)
                {
                }
            }
            port = null;
            return false;
        }

        public static void CloseSerialPort()
        {
            if (port != null)
            {
                port.Close();
                port = null;
            }
        }

        public static void UnMuteAll()
        {
            Send(BroadcastUid, DiscoveryCommand, DiscUnMute, new byte[0]);
        }

        /// <summary>
        /// Asks the whole UID range for one unmuted device; its UID becomes the current one.
        /// </summary>
        public static bool PerformDiscovery()
        {
            byte[] range = { 0, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            Send(BroadcastUid, DiscoveryCommand, DiscUniqueBranch, range);
            byte[] uid = ReadDiscoveryReply();
            if (uid == null)
            {
                return false;
            }
            currentUid = uid;
            return true;
        }

        public static MuteResponse MuteDevice()
        {
            bool valid;
            Send(currentUid, DiscoveryCommand, DiscMute, new byte[0]);
            byte[] frame = ReadFrame(out valid);
            if (frame == null)
            {
                return MuteResponse.NoResponse;
            }
            return valid ? MuteResponse.Success : MuteResponse.MultipleResponses;
        }

        public static RdmResponse GetDeviceInfo()
        {
            return Request(GetCommand, DeviceInfo, new byte[0]);
        }

        public static string GetCurrentUid()
        {
            return string.Format("{0:X2}{1:X2}:{2:X2}{3:X2}{4:X2}{5:X2}", currentUid[0], currentUid[1], currentUid[2], currentUid[3], currentUid[4], currentUid[5]);
        }

        public static bool EnterBootloaderMode()
        {
            return Request(SetCommand, ISP.BootloaderPid.EnterBootloader, new byte[0]) != null;
        }

        public static bool EraseFlash()
        {
            return Request(SetCommand, ISP.BootloaderPid.EraseFlash, new byte[0]) != null;
        }

        public static bool UploadBytes(byte[] data, int offset, int length)
        {
            byte[] block = new byte[length];
            Array.Copy(data, offset, block, 0, length);
            return Request(SetCommand, ISP.BootloaderPid.WriteBlock, block) != null;
        }

        public static bool ExitBootloader()
        {
            return Request(SetCommand, ISP.BootloaderPid.ExitBootloader, new byte[0]) != null;
        }

        /// <summary>
        /// Sends a request to the current device and returns its acknowledged answer, or null.
        /// </summary>
        private static RdmResponse Request(byte commandClass, ushort pid, byte[] data)
        {
            bool valid;
            Send(currentUid, commandClass, pid, data);
            byte[] frame = ReadFrame(out valid);
            // The answer must be a valid ACK (response type 0) to this command class.
            if (frame == null || !valid || frame[16] != 0 || frame[20] != commandClass + 1)
            {
                return null;
            }
            byte[] parameterData = new byte[frame[23]];
            Array.Copy(frame, 24, parameterData, 0, parameterData.Length);
            return new RdmResponse { ParameterData = parameterData };
        }

        private static void Send(byte[] destination, byte commandClass, ushort pid, byte[] data)
        {
            byte[] frame = Frame(destination, ControllerUid, transactionNumber++, 1, commandClass, pid, data);
            port.DiscardInBuffer();
            port.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Builds a whole RDM message: header, parameter data and the 16-bit sum checksum.
        /// </summary>
        internal static byte[] Frame(byte[] destination, byte[] source, byte transaction, byte portOrResponseType, byte commandClass, ushort pid, byte[] data)
        {
            byte[] frame = new byte[24 + data.Length + 2];
            frame[0] = StartCode;
            frame[1] = 0x01;
            frame[2] = (byte)(24 + data.Length);
            Array.Copy(destination, 0, frame, 3, 6);
            Array.Copy(source, 0, frame, 9, 6);
            frame[15] = transaction;
            frame[16] = portOrResponseType;
            frame[20] = commandClass;
            frame[21] = (byte)(pid >> 8);
            frame[22] = (byte)pid;
            frame[23] = (byte)data.Length;
            Array.Copy(data, 0, frame, 24, data.Length);
            int sum = Checksum(frame, frame[2]);
            frame[frame.Length - 2] = (byte)(sum >> 8);
            frame[frame.Length - 1] = (byte)sum;
            return frame;
        }

        internal static int Checksum(byte[] bytes, int length)
        {
            int sum = 0;
            for (int i = 0; i < length; i++)
            {
                sum += bytes[i];
            }
            return sum & 0xFFFF;
        }

        /// <summary>
        /// Reads one RDM message from the start code on; null when none comes in time. valid is
        /// false when its checksum does not match, as when several devices answer at once.
        /// </summary>
        private static byte[] ReadFrame(out bool valid)
        {
            valid = false;
            try
            {
                while (port.ReadByte() != StartCode)
                {
                }
                byte[] head = Read(2);
                byte[] frame = new byte[head[1] + 2];
                frame[0] = StartCode;
                frame[1] = head[0];
                frame[2] = head[1];
                Array.Copy(Read(frame.Length - 3), 0, frame, 3, frame.Length - 3);
                valid = frame.Length >= 26 && head[0] == 0x01 && Checksum(frame, frame[2]) == ((frame[frame.Length - 2] << 8) | frame[frame.Length - 1]);
                return frame;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a DISC_UNIQUE_BRANCH answer: preamble, 0xAA, then the UID and its checksum with
        /// every byte sent twice (OR 0xAA, OR 0x55).
        /// </summary>
        private static byte[] ReadDiscoveryReply()
        {
            try
            {
                while (port.ReadByte() != 0xAA)
                {
                }
                byte[] encoded = Read(16);
                byte[] uid = new byte[6];
                int sum = 0;
                for (int i = 0; i < 12; i++)
                {
                    sum += encoded[i];
                }
                for (int i = 0; i < 6; i++)
                {
                    uid[i] = (byte)(encoded[2 * i] & encoded[2 * i + 1]);
                }
                int checksum = ((encoded[12] & encoded[13]) << 8) | (encoded[14] & encoded[15]);
                return checksum == (sum & 0xFFFF) ? uid : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            int read = 0;
            while (read < count)
            {
                read += port.Read(bytes, read, count - read);
            }
            return bytes;
        }
    }
}
