/*
 * Owns the program's UDP traffic as a lazily created singleton with three sockets: management
 * multicast, NovaNet multicast and NovaNet unicast. Initialize must run once before any send; it
 * binds all three sockets to one chosen local address and starts a background listener. The
 * listener reads management messages, keeps discovered units in seenTransmitters keyed by MAC
 * string, and asks each new unit for its product ID. When that reply qualifies, it queries the
 * unit through SendNovaNetMessage and hands it to the Parent form. SendNovaNetMessage is a
 * blocking request/reply exchange that shares one transaction counter and one retry count across
 * all callers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace Impostor
{
    class Transport
    {
        private static Transport instance = null;
        /// <summary>
        /// Keyed by the MAC formatted with ':' separators; the listener and RemoveTransmitter use
        /// the same format for lookup.
        /// </summary>
        private Dictionary<string, Transmitter> seenTransmitters = new Dictionary<string, Transmitter>();

        private static readonly byte MAGIC_NUMBER = 42;
        /// <summary>
        /// Appended after the MAC in product ID requests.
        /// </summary>
        private static readonly byte[] PASSWORD = new byte[] { 0x00, 0x00, 0x00, 0x00 };

        private string novaNetMulticastIp = "237.200.1.1";
        private int novaNetRemoteMulticastPort = 60001;
        private int novaNetLocalMulticastPort = 60000;

        private System.Net.Sockets.Socket novaNetMulticastSocket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);

        private int novaNetRemoteUnicastPort = 50001;
        private int novaNetLocalUnicastPort = 50000;

        private System.Net.Sockets.Socket novaNetUnicastSocket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);

        private string managementIp = "237.1.1.1";
        private int managementPort = 37895;
        /// <summary>
        /// Extra sends allowed after a failed receive, so one exchange can go out up to six times.
        /// </summary>
        private static readonly byte RETRIES = 5;

        private System.Net.Sockets.Socket managementSocket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);

        private bool isListening = true;

        private IPEndPoint novaNetRemoteMulticastEndPoint;
        private IPEndPoint managementRemoteEndPoint;
        private IPEndPoint managementLocalEndPoint;
        
        private bool isInitialized = false;

        private Thread transmitterListeningThread;

        /// <summary>
        /// Written into every NovaNet header and advanced once per finished exchange; as a byte it
        /// wraps from 255 to 0.
        /// </summary>
        private byte transactionNumber;
        private byte retries;

        /// <summary>
        /// Set when a product ID request goes out. Product replies are ignored unless it is set,
        /// and the first one handled clears it whatever its MAC.
        /// </summary>
        private bool hasSentProductRequest;

        /// <summary>
        /// Created on first access; all units and forms share this one instance.
        /// </summary>
        public static Transport Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Transport();
                }
                return instance;
            }
        }

        private Transport()
        {
        }

        /// <summary>
        /// After one success, later calls do nothing. Any failure shows the message and ends the
        /// process with exit code 1.
        /// </summary>
        public void Initialize()
        {
            if (!isInitialized)
            {
                try
                {
                    IPAddress localNetworkInterface = IPAddress.Any;

                    List<IPAddress> nics = new List<IPAddress>();
                    foreach (IPAddress addr in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    {
                        // Keeps addresses whose text is at most 15 characters, the longest dotted
                        // IPv4 form, which drops most IPv6 addresses; loopback is skipped.
                        if (addr.ToString().Length <= 15
                            && addr.ToString() != "::1"
                            && addr.ToString() != "127.0.0.1")
                        {
                            nics.Add(addr);
                        }
                    }
                    // The user picks only when more than one address remains; with one or none, or
                    // a cancelled dialog, the sockets bind to IPAddress.Any.
                    if (nics.Count > 1)
                    {
                        SelectNICDialog sd = new SelectNICDialog(nics);
                        DialogResult dr = sd.ShowDialog();
                        if (dr == DialogResult.OK)
                        {
                            localNetworkInterface = sd.SelectedIpAddress;
                        }
                    }

                    managementLocalEndPoint = new IPEndPoint(localNetworkInterface, managementPort);
                    managementRemoteEndPoint = new IPEndPoint(IPAddress.Parse(managementIp), managementPort);
                    
                    managementSocket.Bind(managementLocalEndPoint);
                    
                    managementSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(managementIp)));

                    // Bounds each Receive in the listener loop to 5 seconds so the loop can
                    // re-check isListening.
                    managementSocket.ReceiveTimeout = 5000;
                    
                    IPEndPoint novaNetLocalMulticastEndPoint = new IPEndPoint(localNetworkInterface, novaNetLocalMulticastPort);
                    novaNetRemoteMulticastEndPoint = new IPEndPoint(IPAddress.Parse(novaNetMulticastIp), novaNetRemoteMulticastPort);
                    
                    novaNetMulticastSocket.Bind(novaNetLocalMulticastEndPoint);

                    novaNetMulticastSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(novaNetMulticastIp)));
                    // One-second timeouts bound every wait in SendNovaNetMessage, so a silent unit
                    // costs about a second per attempt.
                    novaNetMulticastSocket.ReceiveTimeout = 1000;

                    //Unicast Channel
                    IPEndPoint novaNetLocalUnicastEndPoint = new IPEndPoint(localNetworkInterface, novaNetLocalUnicastPort);

                    novaNetUnicastSocket.Bind(novaNetLocalUnicastEndPoint);
                    novaNetUnicastSocket.ReceiveTimeout = 1000;

                    // Started once; it keeps running until Stop clears isListening.
                    if (transmitterListeningThread == null)
                    {
                        transmitterListeningThread = new Thread(new ThreadStart(ListenForIncomingManagementMessages));
                        transmitterListeningThread.Start();
                    }

                    isInitialized = true;
                }
                catch (Exception e)
                {
                    MessageBox.Show("Failed to initialize network connection. Exception was: " + e.Message);
                    System.Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Closing the sockets makes a blocked Receive throw; the listener then sees isListening is
        /// false and leaves its loop.
        /// </summary>
        public void Stop()
        {

            this.isListening = false;

            managementSocket.Close();
            novaNetMulticastSocket.Close();
            novaNetUnicastSocket.Close();

        }

        /// <summary>
        /// Prepends a NovaNet header to messageBuffer, sends it to the group or to tx's IP, waits
        /// for one reply and returns its payload or null. The multicast header is 0x42 0x42, MAC
        /// (2-7), zeros (8-15), then magic, transaction number, 0x01, command and the length, high
        /// byte first; command 0 adds an options byte. Unicast drops the first 16 bytes, so those
        /// fields start at 0. Header sizes are 23 or 7 bytes for command 0, otherwise 22 or 6.
        /// </summary>
        public byte[] SendNovaNetMessage(byte[] messageBuffer, byte command, Transmitter tx)
        {
            // set a padding offset when messaging unicast hardware, as only the multicast
            // header carries a 16 byte prefix of two marker bytes, the mac address and eight 0's
            byte padding = 0x00;
            
            if (tx.Multicast == false)
            {
                padding = 16;
            }

            // Kept so a retry resends the bare payload, since messageBuffer is replaced by header
            // plus payload below.
            byte[] rawMessage = messageBuffer;

            byte[] returnFrame = new byte[1024];
            byte[] headerBuffer = new byte[(command == 0x00) ? 23 - padding : 22 - padding];

            UInt16 dataBufferLength = (UInt16)messageBuffer.Length;

            // BitConverter uses host byte order; on a little-endian host index 1 is the high byte,
            // so a length of 0x0102 goes out as 0x01, 0x02.
            byte[] bufferLengthArray = BitConverter.GetBytes(dataBufferLength);

            if (tx.Multicast)
            {
                headerBuffer[0] = 0x42;
                headerBuffer[1] = 0x42;

                byte[] macAddress = tx.MacAddress;

                for (int i = 0; i < macAddress.Length; i++)
                {
                    headerBuffer[2 + i] = macAddress[i];
                }

                for (int i = 0; i < 8; i++)
                {
                    headerBuffer[8 + i] = 0x00;
                }

            }

            headerBuffer[16 - padding] = MAGIC_NUMBER;
            headerBuffer[17 - padding] = transactionNumber;
            headerBuffer[18 - padding] = 0x01;
            headerBuffer[19 - padding] = command;
            headerBuffer[20 - padding] = bufferLengthArray[1];
            headerBuffer[21 - padding] = bufferLengthArray[0];

            /* the "options" byte is only included during seralization or authentication, and 
             * as such is not always present in NOVANET messages */
            if (command == 0x00)
            {
                // The options byte is ceil((length + 1) / 21), raised by one when even, so it is
                // always odd. A 2-byte GET gives ceil(3/21) = 1; a 21-byte payload gives
                // ceil(22/21) = 2, bumped to 3.
                double optionsByteMult = (messageBuffer.Length + 1.0) / 21;

                byte optionsByte = (byte)System.Math.Ceiling(optionsByteMult);

                if (System.Math.Ceiling(optionsByteMult) % 2 == 0)
                {
                    optionsByte++;
                }

                headerBuffer[22 - padding] = optionsByte;
            }

            messageBuffer = Utilities.AddAll(headerBuffer, messageBuffer);

            if (tx.Multicast)
            {
                novaNetMulticastSocket.SendTo(messageBuffer, novaNetRemoteMulticastEndPoint);
            }
            else
            {
                // Unicast goes to the unit's stored IP joined with dots, on port 50001. SendTo
                // sits outside the try, so its errors reach the caller.
                novaNetUnicastSocket.SendTo(messageBuffer, new IPEndPoint(IPAddress.Parse(Utilities.ArrayToSeparatedString(tx.IpAddress, '.')), novaNetRemoteUnicastPort));
            }

            int receivedLength = 0;

            try
            {
                if (tx.Multicast)
                {
                    receivedLength = novaNetMulticastSocket.Receive(returnFrame);
                }
                else
                {
                    receivedLength = novaNetUnicastSocket.Receive(returnFrame);
                }
                
                // if the transaction number matches, we assume no 
                // messages went missing and reset the counter
                if (returnFrame[17-padding] == transactionNumber)
                {
                    // retries is only cleared on a matching reply or once they run out, so a
                    // mismatched reply leaves earlier retries counted against later messages.
                    retries = 0;
                }

            }
            catch (Exception)
            {
                // if something went wrong with the transaction, 
                // the receiver won't increment their transaction 
                // number, so just send the same payload again (max 5 retries).
                if (retries < RETRIES)
                {
                    // The recursion rebuilds the header with the same transaction number, which
                    // only advances on a reply or on giving up.
                    retries++;
                    return SendNovaNetMessage(rawMessage, command, tx);
                }

                // Giving up still advances the counter and clears retries for the next message.
                transactionNumber++;
                retries = 0;
                return null;

            }

            // Runs for any reply that arrived, whether its transaction number matched or not.
            transactionNumber++;



            // Reply headers have no options byte: 22 bytes for multicast, 6 for unicast.
            int returnHeaderLength = 22 - padding;

            if (receivedLength < returnHeaderLength)
            {
                return null;
            }

            // The payload length comes from header bytes 20 and 21 (less padding), with the later
            // byte taken as the high one.
            int returnMessageLength = (returnFrame[21 - padding] << 8) | returnFrame[20 - padding];

            // A declared length longer than the bytes received yields null; a 30-byte multicast
            // reply can carry at most 8 payload bytes.
            if (returnMessageLength > receivedLength - returnHeaderLength)
            {
                return null;
            }

            // The payload is copied out from just after the header.
            return Utilities.SubArray(returnFrame, returnHeaderLength, returnMessageLength);
        }

        /// <summary>
        /// Sends to the management group without waiting for a reply; answers arrive through the
        /// listener thread.
        /// </summary>
        public void SendManagementMessage(byte[] messageStream)
        {
            managementSocket.SendTo(messageStream, managementRemoteEndPoint);
        }

        /// <summary>
        /// Form that receives discovered units through Invoke. The listener reads Parent.IsDisposed
        /// when a known unit reports, so Parent has to be set by then.
        /// </summary>
        private Form parent;

        public Form Parent
        {
            get { return parent; }
            set { parent = value; }
        }

        /// <summary>
        /// Reuses one 512-byte buffer without clearing it, so bytes past a short message keep
        /// earlier contents. The first two bytes choose the handling: 0x01 0x00 is an alive message
        /// and 0x69 0x00 is a product ID reply.
        /// </summary>
        private void ListenForIncomingManagementMessages()
        {
            byte[] buffer = new byte[512];

            while (isListening)
            {
                try
                {
                    managementSocket.Receive(buffer);
                }
                catch (Exception)
                {
                    // Timeouts and closed-socket errors skip to the isListening check.
                    continue;
                }


                if (buffer[0] == 0x01 && buffer[1] == 0x00)
                {
                    byte[] macAddress = Utilities.SubArray(buffer, 2, 6);
                    string macAddressString = Utilities.ArrayToSeparatedString(macAddress, ':');

                    if (seenTransmitters.ContainsKey(macAddressString))
                    {
                        Transmitter existingUnit = seenTransmitters[macAddressString];
                        existingUnit.IsOnline = true;
                        
                        // A known unit is re-parsed and reported only after this program restarted
                        // it and more than 5 seconds have passed. Parsing resets TimeAtLastReboot
                        // to 0, so later alive messages only mark the unit online.
                        if (existingUnit.TimeAtLastReboot != 0
                            &&
                            (existingUnit.TimeAtLastReboot + 5 < Utilities.GetCurrentUnixTime())
                            && !Parent.IsDisposed)
                        {
                            ParseImAliveMessageAndSetTransmitterProperties(buffer, ref existingUnit);
                            if (parent is Form1)
                            {
                                parent.Invoke(new Form1.TransmitterIsOnlineDelegate(((Form1)parent).TransmitterIsOnline), existingUnit);
                            }
                        }
                    }
                    else
                    {
                        // A new unit is stored from its alive message, then asked for its product
                        // ID with 0x68 0x00, its MAC and PASSWORD, 12 bytes in all.
                        Transmitter newDevice = new Transmitter();

                        ParseImAliveMessageAndSetTransmitterProperties(buffer, ref newDevice);
                        seenTransmitters.Add(macAddressString, newDevice);
                        
                        byte[] productIdCommand = new byte[] { 0x68, 0x00 };
                        productIdCommand = Utilities.AddAll(productIdCommand, macAddress);
                        productIdCommand = Utilities.AddAll(productIdCommand, PASSWORD);

                        SendManagementMessage(productIdCommand);
                        hasSentProductRequest = true;
                    }
                }
                else if (buffer[0] == 0x69 && buffer[1] == 0x00 && hasSentProductRequest)
                {
                    hasSentProductRequest = false;
                    byte[] macAddress = Utilities.SubArray(buffer, 2, 6);
                    string macAddressString = Utilities.ArrayToSeparatedString(macAddress, ':');                    

                    if (seenTransmitters.ContainsKey(macAddressString))
                    {
                        Transmitter existingUnit = seenTransmitters[macAddressString];

                        // The product type is reply bytes 8-9 and the product ID is bytes 10-11.
                        byte[] productType = Utilities.SubArray(buffer, 8, 2);
                        byte[] productId = Utilities.SubArray(buffer, 10, 2);

                        existingUnit.ProductId = productId;

                        // Only units answering with this product type are queried and shown;
                        // others stay in the table but never reach the form.
                        if (productType[0] == 0x55 && productType[1] == 0x4c)
                        {
                            try
                            {

                                // workaround for this sending a dud unicast reset command first
                                existingUnit.ResetDevice();

                                existingUnit.ResetDevice();

                                // Each of these NovaNet queries can block this thread for several
                                // seconds, and incoming management messages wait meanwhile.
                                existingUnit.GetOutputPower();
                                existingUnit.IsProxyEnabled();
                                existingUnit.GetFirmwareVersion();

                                // Invoke runs the add on the form's UI thread and waits for it to
                                // finish.
                                if (parent is Form1)
                                {
                                    parent.Invoke(new Form1.AddDeviceDelegate(((Form1)parent).AddDevice), existingUnit);
                                }
                                else if (parent is UpdateForm)
                                {
                                    parent.Invoke(new UpdateForm.AddTransmitterDelegate(((UpdateForm)parent).AddTransmitter), existingUnit);
                                }


                            }
                            catch
                            {
                                // this will occur if the message doesn't conform to NOVA NET's standard;
                                // the listener goes on with the next message
                                continue;
                            }
                        }
                    }
                }
            }

            // Reached once the loop ends after Stop.
            Thread.Sleep(1000);
            
        }

        /// <summary>
        /// Reads fixed offsets of an alive message into tx and clears TimeAtLastReboot: MAC 2-7,
        /// port protocol 12, mode 13, subnet 16, universe 17-18 low byte first, priority 28, label
        /// 131-160, IP 162-165, mask 166-169 and DHCP flag 170.
        /// </summary>
        private void ParseImAliveMessageAndSetTransmitterProperties(byte[] buffer, ref Transmitter tx)
        {
            byte[] macAddress = Utilities.SubArray(buffer, 2, 6);

            byte[] protocolId = Utilities.SubArray(buffer, 8, 4);

            // After the reverse and the shift below, protocol equals buffer[11] << 8 | buffer[10];
            // bytes 0x00, 0x00, 0x03, 0x02 at offsets 8-11 give 0x0203.
            protocolId = Utilities.ReverseArray(protocolId);

            int protocol = ((protocolId[0]) << 24) + ((protocolId[1] & 0xFF) << 16) + ((protocolId[2] & 0xFF) << 8) + (protocolId[3] & 0xFF);

            // Set NOVA NET
            protocol = protocol >> 16 & 0xffff;
            
            byte[] ipAddress = Utilities.SubArray(buffer, 162, 4);
            byte[] subnetMask = Utilities.SubArray(buffer, 166, 4);

            subnetMask = Utilities.ReverseArray(subnetMask);

            bool dhcpEnabled = buffer[170] != 0x00;

            byte[] labelBuffer = Utilities.SubArray(buffer, 131, 30);

            string deviceLabel = Utilities.ArrayToString(labelBuffer);

            // Enum.ToObject does not validate, so an unlisted byte gives an unnamed enum value.
            Transmitter.Protocol portProtocol = (Transmitter.Protocol)Enum.ToObject(typeof(Transmitter.Protocol), buffer[12]);
            Transmitter.Mode mode = (Transmitter.Mode)Enum.ToObject(typeof(Transmitter.Mode), buffer[13]);
            byte subnetBuffer = buffer[16];
            UInt16 universe = (UInt16)((buffer[18] << 8) | buffer[17]);

            byte priority = buffer[28];


            tx.TimeAtLastReboot = 0;
            tx.MacAddress = macAddress;
            tx.IpAddress = ipAddress;
            tx.SubNetMask = subnetMask;
            tx.Dhcp = dhcpEnabled;
            tx.DeviceLabel = deviceLabel;
            tx.EProtocol = portProtocol;
            tx.PortMode = mode;
            tx.SubNet = subnetBuffer;
            tx.Universe = universe;
            tx.Priority = priority;
            // Units reporting 0x0203 or higher are addressed over the NovaNet multicast group;
            // lower ones get unicast to their IP.
            tx.Multicast = protocol >= 0x0203;
        }


        /// <summary>
        /// Uses the same key format as the listener, so a later alive message from this MAC is
        /// treated as a new unit and gets a fresh product request.
        /// </summary>
        internal void RemoveTransmitter(Transmitter device)
        {
            seenTransmitters.Remove(Utilities.ArrayToSeparatedString(device.MacAddress, ':'));
        }
    }
}
