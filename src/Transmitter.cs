/*
 * Holds one discovered unit's settings and talks to it through the Transport singleton. Query
 * methods send a short GET or command payload with SendNovaNetMessage, read fields from the reply
 * into the matching property, and fall back to a default when no usable reply arrives.
 * ApplySettingsAndRestart pushes the stored properties back on a worker thread. Output power and
 * proxy go as NovaNet messages. Label, protocol/port and IP settings go as fixed-layout management
 * messages, each starting with a two-byte command and the MAC address. The properties are normally
 * filled first by Transport's alive-message parser.
 */
using System;
using System.Threading;

namespace Impostor
{
    public class Transmitter
    {
        /// <summary>
        /// The GET/SET markers are cast to byte and sent as the first payload byte of parameter
        /// messages, followed by a PARAM_ byte and, for SET, the value.
        /// </summary>
        public static readonly char SET_MESSAGE = 'S';
        public static readonly char GET_MESSAGE = 'G';
        /// <summary>
        /// Local copy of the identify state; Identify flips it and sends the new value, so it only
        /// tracks what this object last sent.
        /// </summary>
        private bool isIdentifying = false;
        public static readonly byte PARAM_IDENTIFY = 5;
        public static readonly byte PARAM_OUTPUT_POWER = 10;
        public static readonly byte PARAM_FIRMWARE_VERSION = 7;

        /// <summary>
        /// Cast straight to a byte, 0 to 3, when written, and converted back from one reply byte
        /// when read.
        /// </summary>
        public enum OutputPower
        {
            Minimum, Low, Normal, High
        }

        public enum Mode
        {
            Disabled,
            DMX_OUT,
            DMX_IN,
        }

        /// <summary>
        /// The numeric values are the byte written into the protocol settings message and read from
        /// byte 12 of an alive message.
        /// </summary>
        public enum Protocol
        {
            DMX = 0,
            ArtNet = 4,
            StreamingACN = 16
        }


        /// <summary>
        /// Sub-commands carried as the first payload byte of NovaNet command NOVANET_PORTSETTINGS.
        /// </summary>
        public static readonly byte GET_PROXY_SETTINGS = 4;
        public static readonly byte NOVANET_PORTSETTINGS = 6;
        public static readonly byte SET_PROXY_SETTINGS = 5;

        public byte[] IpAddress { get; set; }
        public byte[] SubNetMask { get; set; }
        public bool Dhcp { get; set; }
        public string DeviceLabel { get; set; }
        public Protocol EProtocol { get; set; }
        public Mode PortMode { get; set; }
        public byte SubNet { get; set; }
        public ushort Universe { get; set; }
        public byte Priority { get; set; }
        public double LastSeen { get; set; }
        public byte[] MacAddress { get; set; }
        public long TimeAtLastReboot { get; set; }

        public bool ProxyEnabled { get; set; }

        public byte[] ProductId { get; set; }

        public OutputPower Power { get; set; }

        public string FirmwareVersion { get; set; }

        public bool IsOnline { get; set; }

        public bool Multicast { get; set; }

        public override string ToString()
        {
            return DeviceLabel + " (" + FirmwareVersion + ")";
        }

        /// <summary>
        /// Asks for the proxy settings and stores the answer. A first reply byte of 1 means
        /// disabled and any other value means enabled, matching ApplyProxySettings, which writes 1
        /// for off and 2 for on. A null or empty reply counts as disabled.
        /// </summary>
        public bool IsProxyEnabled()
        {

            byte[] controlBuffer = new byte[] { GET_PROXY_SETTINGS };
            
            byte[] proxyArray = Transport.Instance.SendNovaNetMessage(controlBuffer, NOVANET_PORTSETTINGS, this);

            if (proxyArray != null
                    && proxyArray.Length > 0)
            {
                ProxyEnabled = proxyArray[0] != 1;

            }
            else
            {
                ProxyEnabled = false;
            }

            return ProxyEnabled;
        }


        public string GetFirmwareVersion()
        {
            // Reset first so that a failed or short reply leaves "N/A" rather than a stale
            // version.
            FirmwareVersion = "N/A";

            byte[] controlBuffer = new byte[2];
            controlBuffer[0] = (byte)GET_MESSAGE;
            controlBuffer[1] = PARAM_FIRMWARE_VERSION;

            byte[] firmwareArray = Transport.Instance.SendNovaNetMessage(controlBuffer, 0, this);

            // Reply bytes 2 to 4 are the three version parts; a reply whose bytes 2, 3 and 4 are
            // 3, 4 and 7 gives "3.4.7".
            if (firmwareArray != null && firmwareArray.Length >= 5)
            {
                FirmwareVersion = string.Format("{0}.{1}.{2}", firmwareArray[2], firmwareArray[3], firmwareArray[4]);
            }

            return FirmwareVersion;
        }

        public OutputPower GetOutputPower()
        {

            byte[] controlBuffer = new byte[2];
            controlBuffer[0] = (byte)GET_MESSAGE;
            controlBuffer[1] = PARAM_OUTPUT_POWER;

            byte[] powerArray = Transport.Instance.SendNovaNetMessage(controlBuffer, 0, this);

            // The level is the third reply byte. Enum.ToObject does not range-check, so a byte
            // above 3 yields an unnamed OutputPower value. No usable reply falls back to Normal.
            if (powerArray != null && powerArray.Length >= 3)
            {
                byte powerByte = powerArray[2];

                Power = (OutputPower)Enum.ToObject(typeof(OutputPower), powerByte);

            }
            else
            {
                Power = OutputPower.Normal;
            }
            
            return Power;
        }


        /// <summary>
        /// The reply from SendNovaNetMessage is ignored; the payload is SET, PARAM_OUTPUT_POWER and
        /// the enum as one byte.
        /// </summary>
        private void SetOutputPower(OutputPower newOutputPower)
        {

            byte[] controlBuffer = new byte[3];
            controlBuffer[0] = (byte)SET_MESSAGE;
            controlBuffer[1] = PARAM_OUTPUT_POWER;

            controlBuffer[2] = (byte)newOutputPower;

            Transport.Instance.SendNovaNetMessage(controlBuffer, 0, this);
        }

        /// <summary>
        /// Sends NovaNet command 4 with an empty payload; because the command is not 0, the header
        /// carries no options byte and its length field is zero.
        /// </summary>
        public void ResetDevice()
        {
            byte[] controlBuffer = new byte[0];

            Transport.Instance.SendNovaNetMessage(controlBuffer, 4, this);
        }


        /// <summary>
        /// The first call sends 1 and the next sends 0, alternating for the life of this object.
        /// </summary>
        internal void Identify()
        {
            isIdentifying = !isIdentifying;

            byte flashState = (isIdentifying) ? (byte)1 : (byte)0;

            byte[] controlBuffer = new byte[] { (byte)SET_MESSAGE, PARAM_IDENTIFY, flashState };

            Transport.Instance.SendNovaNetMessage(controlBuffer, 0, this);
        }

        /// <summary>
        /// Runs the settings sequence on a new thread so the caller is not blocked by the NovaNet
        /// replies and the sleeps.
        /// </summary>
        internal void ApplySettingsAndRestart()
        {
            Thread t = new Thread(new ThreadStart(ApplySettingsAndRestartBoxThread));
            t.Start();
        }

        /// <summary>
        /// TimeAtLastReboot is stamped first because Transport's listener ignores this unit's alive
        /// messages until more than 5 seconds after it; it then re-parses them and resets the stamp
        /// to 0. IP settings go last, after the NovaNet messages, which reach a unicast unit at its
        /// current IpAddress.
        /// </summary>
        private void ApplySettingsAndRestartBoxThread()
        {
            TimeAtLastReboot = Utilities.GetCurrentUnixTime();

            SetOutputPower(Power);

            Thread.Sleep(500);

            StoreDeviceLabel();

            ApplyProxySettings();
            ApplyProtocolSettings();
			
			Thread.Sleep(500);
			
            ApplyIpSettings();
        }

        /// <summary>
        /// Layout is WRITE_IP_SETTINGS_COMMAND, MAC, IP as stored, the mask reversed back to the
        /// byte order the alive parser read it in, then one flag byte: 0x02 for DHCP and 0x00 for
        /// static. With a 6-byte MAC and 4-byte addresses this is 17 bytes.
        /// </summary>
        private void ApplyIpSettings()
        {
            byte[] settingsArray = new byte[0];
            settingsArray = Utilities.AddAll(settingsArray, WRITE_IP_SETTINGS_COMMAND);

            settingsArray = Utilities.AddAll(settingsArray, MacAddress);
            settingsArray = Utilities.AddAll(settingsArray, IpAddress);
            settingsArray = Utilities.AddAll(settingsArray, Utilities.ReverseArray(SubNetMask));

            if (Dhcp)
            {
                settingsArray = Utilities.Add(settingsArray, 0x02);
            }
            else
            {
                settingsArray = Utilities.Add(settingsArray, 0x00);
            }

            Transport.Instance.SendManagementMessage(settingsArray);
        }

        /// <summary>
        /// Builds a 71-byte record (with a 6-byte MAC): command (0-1), MAC (2-7), zeros (8-11),
        /// protocol (12), mode (13), two fixed bytes (14-15), subnet (16), universe (17-18), a
        /// fixed run (19-27), priority (28) and 42 zero bytes. Offsets 12, 13, 16, 17-18 and 28 are
        /// the ones ParseImAliveMessageAndSetTransmitterProperties reads, so unchanged values
        /// round-trip.
        /// </summary>
        private void ApplyProtocolSettings()
        {
            byte[] settingsArray = new byte[0];
            settingsArray = Utilities.AddAll(settingsArray, SET_BOX_DEFINITION_COMMAND);

            settingsArray = Utilities.AddAll(settingsArray, MacAddress);
            settingsArray = Utilities.AddAll(settingsArray, new byte[] { 0x00, 0x00, 0x00, 0x00 });

            settingsArray = Utilities.Add(settingsArray, (byte)EProtocol);
            settingsArray = Utilities.Add(settingsArray, (byte)PortMode);

            settingsArray = Utilities.Add(settingsArray, 0x00);
            settingsArray = Utilities.Add(settingsArray, 0x19);
            settingsArray = Utilities.Add(settingsArray, SubNet);

            // Universe goes low byte first: 0x0102 becomes 0x02, 0x01.
            byte[] tempUniverseArray = new byte[] { (byte)(Universe & 0xff), (byte)((Universe >> 8) & 0xff) };

            settingsArray = Utilities.AddAll(settingsArray, tempUniverseArray);

            settingsArray = Utilities.Add(settingsArray, 0x00);

            settingsArray = Utilities.AddAll(settingsArray, new byte[] { 0x00, 0x00, 0x00, 0x00 });

            settingsArray = Utilities.Add(settingsArray, 0x00);
            settingsArray = Utilities.Add(settingsArray, 0x00);
            settingsArray = Utilities.Add(settingsArray, 0x02);
            settingsArray = Utilities.Add(settingsArray, 0x00);

            settingsArray = Utilities.Add(settingsArray, Priority);

            settingsArray = Utilities.AddAll(settingsArray, new byte[42]);
            
            Transport.Instance.SendManagementMessage(settingsArray);
        }

        /// <summary>
        /// Payload is SET_PROXY_SETTINGS, then 0x02 for enabled or 0x01 for disabled, then the 1500
        /// MTU as four big-endian bytes 00 00 05 DC.
        /// </summary>
        private void ApplyProxySettings()
        {
            byte[] proxyArray = new byte[6];
            int defaultMtu = 1500;
            proxyArray[0] = SET_PROXY_SETTINGS;
            proxyArray[1] = ProxyEnabled ? (byte)0x02 : (byte)0x01;
            proxyArray[2] = (byte)(defaultMtu >> 24);
            proxyArray[3] = (byte)(defaultMtu >> 16);
            proxyArray[4] = (byte)(defaultMtu >> 8);
            proxyArray[5] = (byte)(defaultMtu);

            Transport.Instance.SendNovaNetMessage(proxyArray, NOVANET_PORTSETTINGS, this);
        }

        /// <summary>
        /// The message is command, MAC, length byte, then the 31-byte label field, 40 bytes in all
        /// with a 6-byte MAC.
        /// </summary>
        private void StoreDeviceLabel()
        {
            byte[] settingsArray = new byte[0];
            settingsArray = Utilities.AddAll(settingsArray, SET_DEVICE_LABEL);

            settingsArray = Utilities.AddAll(settingsArray, MacAddress);
            
            // The length byte counts the characters sent, at most 31, while the label field is
            // always 31 bytes zero-filled after them.
            settingsArray = Utilities.Add(settingsArray, (byte)Math.Min(DeviceLabel.Length, 31));

            byte[] tempLabelArr = new byte[31];
            // A label longer than 31 characters is cut to fit tempLabelArr; each char is cast
            // straight to one byte, keeping only its low 8 bits.
            for (int i = 0; i < DeviceLabel.ToCharArray().Length && i < tempLabelArr.Length; i++)
            {
                tempLabelArr[i] = (byte)DeviceLabel.ToCharArray()[i];
            }

            settingsArray = Utilities.AddAll(settingsArray, tempLabelArr);
            
            Transport.Instance.SendManagementMessage(settingsArray);
        }

        /// <summary>
        /// Two-byte prefixes that open each management message built above.
        /// </summary>
        public static readonly byte[] SET_BOX_DEFINITION_COMMAND = new byte[] { 2, 0 };
        public static readonly byte[] WRITE_IP_SETTINGS_COMMAND = new byte[] { 6, 0 };
        public static readonly byte[] SET_DEVICE_LABEL = new byte[] { 4, 0 };

    }
}
