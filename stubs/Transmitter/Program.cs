// Stand-in for the wireless DMX transmitters on the network (devices, not rebuilt), written from what
// src/Transport.cs and src/Transmitter.cs send and read. Runs two units: one that speaks NovaNet
// over multicast (version 0x0203) and one over unicast at its own IP (0x0201). Each announces
// itself on the management group, answers the product request, NovaNet queries and settings,
// serves FTP for firmware uploads and restarts when told. Usage: mono Transmitter.exe FOLDER
// (FOLDER gets transmitter.log and the uploaded files under ftp-IP/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TransmitterStandIn
{
    class Unit
    {
        public byte[] Mac;
        public IPAddress Ip;
        public byte[] Mask = { 255, 255, 255, 0 };
        public bool Dhcp;
        public string Label;
        public byte[] Firmware;
        public ushort NovaNet;
        public byte[] ProductId;
        public string FtpPassword;
        public byte Protocol;
        public byte Mode = 1;
        public byte SubNet;
        public ushort Universe = 1;
        public byte Priority = 100;
        public byte Power = 2;
        public bool Proxy;
        public bool Identify;
        public DateTime SilentUntil;

        public bool Multicast { get { return NovaNet >= 0x0203; } }
    }

    static class Program
    {
        private static readonly List<Unit> units = new List<Unit>
        {
            new Unit { Mac = new byte[] { 0x00, 0x1A, 0x2B, 0x00, 0x00, 0x01 }, Ip = IPAddress.Parse("10.77.0.11"), Label = "Stage left", Firmware = new byte[] { 1, 4, 2 }, NovaNet = 0x0203, ProductId = new byte[] { 0x00, 0x21 }, FtpPassword = "<ftp-password-3>" },
            new Unit { Mac = new byte[] { 0x00, 0x1A, 0x2B, 0x00, 0x00, 0x02 }, Ip = IPAddress.Parse("10.77.0.12"), Label = "Stage right", Firmware = new byte[] { 1, 3, 0 }, NovaNet = 0x0201, ProductId = new byte[] { 0x00, 0x22 }, FtpPassword = "<ftp-password-2>" },
        };

        private static readonly IPEndPoint managementGroup = new IPEndPoint(IPAddress.Parse("237.1.1.1"), 37895);
        private static Socket management;
        private static string folder;

        static void Main(string[] args)
        {
            folder = args[0];
            management = Bind(IPAddress.Any, 37895, "237.1.1.1");
            Socket novaNet = Bind(IPAddress.Any, 60001, "237.200.1.1");
            new Thread(() => NovaNet(novaNet, 16, null)).Start();
            for (int i = 0; i < units.Count; i++)
            {
                Unit unit = units[i];
                int offset = 700 * i;
                if (!unit.Multicast)
                {
                    Socket unicast = Bind(unit.Ip, 50001, null);
                    new Thread(() => NovaNet(unicast, 0, unit)).Start();
                }
                new Thread(() => Ftp(unit)).Start();
                new Thread(() => Announce(unit, offset)).Start();
            }
            Manage();
        }

        private static Socket Bind(IPAddress address, int port, string group)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(address, port));
            if (group != null)
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(group)));
            }
            return socket;
        }

        private static Unit Find(byte[] buffer, int offset, bool multicastOnly)
        {
            foreach (Unit unit in units)
            {
                bool same = !multicastOnly || unit.Multicast;
                for (int i = 0; i < 6; i++)
                {
                    same &= buffer[offset + i] == unit.Mac[i];
                }
                if (same)
                {
                    return unit;
                }
            }
            return null;
        }

        private static void Log(Unit unit, string text)
        {
            string line = BitConverter.ToString(unit.Mac) + " " + text;
            Console.WriteLine(line);
            lock (units)
            {
                File.AppendAllText(Path.Combine(folder, "transmitter.log"), line + "\n");
            }
        }

        private static void Restart(Unit unit)
        {
            Log(unit, "restart");
            unit.SilentUntil = DateTime.Now.AddSeconds(3);
        }

        /// <summary>
        /// The alive message: MAC, NovaNet version, port settings, label and IP settings at the
        /// offsets the program parses.
        /// </summary>
        private static void Announce(Unit unit, int offset)
        {
            Thread.Sleep(offset);
            while (true)
            {
                if (DateTime.Now >= unit.SilentUntil)
                {
                    byte[] message = new byte[171];
                    message[0] = 1;
                    Array.Copy(unit.Mac, 0, message, 2, 6);
                    message[10] = (byte)unit.NovaNet;
                    message[11] = (byte)(unit.NovaNet >> 8);
                    message[12] = unit.Protocol;
                    message[13] = unit.Mode;
                    message[16] = unit.SubNet;
                    message[17] = (byte)unit.Universe;
                    message[18] = (byte)(unit.Universe >> 8);
                    message[28] = unit.Priority;
                    byte[] label = Encoding.ASCII.GetBytes(unit.Label);
                    Array.Copy(label, 0, message, 131, Math.Min(label.Length, 29));
                    Array.Copy(unit.Ip.GetAddressBytes(), 0, message, 162, 4);
                    for (int i = 0; i < 4; i++)
                    {
                        message[166 + i] = unit.Mask[3 - i];
                    }
                    message[170] = unit.Dhcp ? (byte)2 : (byte)0;
                    management.SendTo(message, managementGroup);
                }
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Product request (0x68), port settings (2), label (4) and IP settings (6, then a restart).
        /// </summary>
        private static void Manage()
        {
            byte[] buffer = new byte[512];
            while (true)
            {
                int length = management.Receive(buffer);
                Unit unit = length >= 8 && buffer[1] == 0 ? Find(buffer, 2, false) : null;
                if (unit == null)
                {
                    continue;
                }
                if (buffer[0] == 0x68)
                {
                    byte[] reply = new byte[12];
                    reply[0] = 0x69;
                    Array.Copy(unit.Mac, 0, reply, 2, 6);
                    reply[8] = 0x55;
                    reply[9] = 0x4C;
                    Array.Copy(unit.ProductId, 0, reply, 10, 2);
                    management.SendTo(reply, managementGroup);
                }
                else if (buffer[0] == 2 && length >= 29)
                {
                    unit.Protocol = buffer[12];
                    unit.Mode = buffer[13];
                    unit.SubNet = buffer[16];
                    unit.Universe = (ushort)(buffer[17] | (buffer[18] << 8));
                    unit.Priority = buffer[28];
                    Log(unit, "port settings " + unit.Protocol + " " + unit.Mode + " " + unit.SubNet + " " + unit.Universe + " " + unit.Priority);
                }
                else if (buffer[0] == 4 && length >= 9 + buffer[8])
                {
                    unit.Label = Encoding.ASCII.GetString(buffer, 9, buffer[8]);
                    Log(unit, "label " + unit.Label);
                }
                else if (buffer[0] == 6 && length >= 17)
                {
                    byte[] ip = new byte[4];
                    Array.Copy(buffer, 8, ip, 0, 4);
                    unit.Ip = new IPAddress(ip);
                    for (int i = 0; i < 4; i++)
                    {
                        unit.Mask[i] = buffer[15 - i];
                    }
                    unit.Dhcp = buffer[16] != 0;
                    Log(unit, "ip settings " + unit.Ip + " dhcp " + unit.Dhcp);
                    Restart(unit);
                }
            }
        }

        /// <summary>
        /// NovaNet requests: a multicast header carries two markers, the MAC and eight zeros before
        /// the 6-byte header that unicast uses alone. The reply has the same header, the payload
        /// length low byte first, then the payload.
        /// </summary>
        private static void NovaNet(Socket socket, int prefix, Unit fixedUnit)
        {
            byte[] buffer = new byte[1024];
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int length = socket.ReceiveFrom(buffer, ref sender);
                Unit unit = fixedUnit ?? (length >= 8 ? Find(buffer, 2, true) : null);
                if (unit == null || length < prefix + 6 || buffer[prefix] != 42)
                {
                    continue;
                }
                byte command = buffer[prefix + 3];
                int start = prefix + 6 + (command == 0 ? 1 : 0);
                byte[] payload = new byte[Math.Max(0, Math.Min((buffer[prefix + 4] << 8) | buffer[prefix + 5], length - start))];
                Array.Copy(buffer, start, payload, 0, payload.Length);
                byte[] answer = Answer(unit, command, payload);
                byte[] reply = new byte[prefix + 6 + answer.Length];
                Array.Copy(buffer, reply, prefix + 6);
                reply[prefix + 4] = (byte)answer.Length;
                reply[prefix + 5] = (byte)(answer.Length >> 8);
                Array.Copy(answer, 0, reply, prefix + 6, answer.Length);
                socket.SendTo(reply, sender);
            }
        }

        private static byte[] Answer(Unit unit, byte command, byte[] payload)
        {
            if (command == 0 && payload.Length >= 2)
            {
                if (payload[0] == 'G' && payload[1] == 7)
                {
                    return new byte[] { payload[0], payload[1], unit.Firmware[0], unit.Firmware[1], unit.Firmware[2] };
                }
                if (payload[0] == 'G' && payload[1] == 10)
                {
                    return new byte[] { payload[0], payload[1], unit.Power };
                }
                if (payload[0] == 'S' && payload[1] == 10 && payload.Length >= 3)
                {
                    unit.Power = payload[2];
                    Log(unit, "output power " + unit.Power);
                }
                if (payload[0] == 'S' && payload[1] == 5 && payload.Length >= 3)
                {
                    unit.Identify = payload[2] == 1;
                    Log(unit, "identify " + (unit.Identify ? "on" : "off"));
                }
            }
            else if (command == 6 && payload.Length >= 1)
            {
                if (payload[0] == 4)
                {
                    return new byte[] { unit.Proxy ? (byte)2 : (byte)1 };
                }
                if (payload[0] == 5 && payload.Length >= 2)
                {
                    unit.Proxy = payload[1] == 2;
                    Log(unit, "proxy " + (unit.Proxy ? "on" : "off"));
                }
            }
            else if (command == 4)
            {
                Log(unit, "reset");
            }
            return payload;
        }

        /// <summary>
        /// FTP for firmware uploads: one account password, passive uploads, RBOT restarts the unit.
        /// </summary>
        private static void Ftp(Unit unit)
        {
            TcpListener listener = new TcpListener(unit.Ip, 21);
            listener.Start();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        FtpSession(unit, client);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private static void FtpSession(Unit unit, TcpClient client)
        {
            StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            IPAddress local = ((IPEndPoint)client.Client.LocalEndPoint).Address;
            TcpListener passive = null;
            bool loggedIn = false;
            writer.WriteLine("220 Transmitter FTP ready");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                string argument = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";
                if (verb == "USER")
                {
                    writer.WriteLine("331 Password required");
                }
                else if (verb == "PASS")
                {
                    loggedIn = argument == unit.FtpPassword;
                    writer.WriteLine(loggedIn ? "230 Logged in" : "530 Login incorrect");
                }
                else if (verb == "QUIT")
                {
                    writer.WriteLine("221 Bye");
                    return;
                }
                else if (!loggedIn)
                {
                    writer.WriteLine("530 Not logged in");
                }
                else if (verb == "RFMT" || verb == "TYPE")
                {
                    writer.WriteLine("200 OK");
                }
                else if (verb == "PASV")
                {
                    passive = new TcpListener(local, 0);
                    passive.Start();
                    int port = ((IPEndPoint)passive.LocalEndpoint).Port;
                    writer.WriteLine("227 Entering Passive Mode (" + local.ToString().Replace('.', ',') + "," + (port >> 8) + "," + (port & 0xFF) + ")");
                }
                else if (verb == "STOR" && passive != null)
                {
                    writer.WriteLine("150 Opening data connection");
                    MemoryStream received = new MemoryStream();
                    using (TcpClient data = passive.AcceptTcpClient())
                    {
                        data.GetStream().CopyTo(received);
                    }
                    passive.Stop();
                    passive = null;
                    string directory = Path.Combine(folder, "ftp-" + local);
                    Directory.CreateDirectory(directory);
                    File.WriteAllBytes(Path.Combine(directory, Path.GetFileName(argument)), received.ToArray());
                    Log(unit, "stored " + argument + " " + received.Length);
                    writer.WriteLine("226 Transfer complete");
                }
                else if (verb == "RBOT")
                {
                    writer.WriteLine("200 Rebooting");
                    Restart(unit);
                }
                else
                {
                    writer.WriteLine("502 Command not implemented");
                }
            }
        }
    }
}
