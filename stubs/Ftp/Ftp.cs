// Replacement for the paid FTP client library (Lesnikowski.FTP.Client), which no registry serves.
// Only the members UpdateForm calls, doing plain FTP over TcpClient: control connection on port
// 21, passive data connection for uploads.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Lesnikowski.FTP.Client
{
    public enum FtpMode
    {
        Ascii,
        Binary
    }

    public class FtpResponse
    {
        public int Code { get; set; }

        public string Message { get; set; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public long TotalBytesTransferred { get; set; }
    }

    public class Ftp : IDisposable
    {
        private TcpClient control;

        private StreamWriter writer;

        public StreamReader Reader { get; private set; }

        public event EventHandler<ProgressEventArgs> Progress;

        public FtpMode Mode
        {
            set { SendCommand(value == FtpMode.Binary ? "TYPE I" : "TYPE A", false); }
        }

        /// <summary>
        /// Opens the control connection; the server greeting is left for the caller to read.
        /// </summary>
        public void Connect(string host)
        {
            control = new TcpClient(host, 21);
            Reader = new StreamReader(control.GetStream(), Encoding.ASCII);
            writer = new StreamWriter(control.GetStream(), Encoding.ASCII);
            writer.NewLine = "\r\n";
            writer.AutoFlush = true;
        }

        public FtpResponse SendCommand(string command, bool throwOnError)
        {
            writer.WriteLine(command);
            FtpResponse response = ReadResponse();
            if (throwOnError && response.Code >= 400)
            {
                throw new IOException(response.Message);
            }
            return response;
        }

        private FtpResponse ReadResponse()
        {
            string line = Reader.ReadLine();
            if (line == null || line.Length < 3)
            {
                throw new IOException("Connection closed by server.");
            }
            // A multi-line reply starts with "123-" and ends with a line starting "123 ".
            if (line.Length > 3 && line[3] == '-')
            {
                string end = line.Substring(0, 3) + " ";
                string next;
                while ((next = Reader.ReadLine()) != null && !next.StartsWith(end))
                {
                }
            }
            return new FtpResponse { Code = int.Parse(line.Substring(0, 3)), Message = line };
        }

        public void Upload(string remoteName, byte[] data)
        {
            FtpResponse pasv = SendCommand("PASV", true);
            // 227 Entering Passive Mode (h1,h2,h3,h4,p1,p2)
            string[] parts = pasv.Message.Substring(pasv.Message.IndexOf('(') + 1).TrimEnd(')', '.').Split(',');
            string host = string.Join(".", parts, 0, 4);
            int port = int.Parse(parts[4]) * 256 + int.Parse(parts[5]);
            using (TcpClient dataConnection = new TcpClient(host, port))
            {
                SendCommand("STOR " + remoteName, true);
                NetworkStream stream = dataConnection.GetStream();
                int sent = 0;
                while (sent < data.Length)
                {
                    int chunk = Math.Min(4096, data.Length - sent);
                    stream.Write(data, sent, chunk);
                    sent += chunk;
                    if (Progress != null)
                    {
                        Progress(this, new ProgressEventArgs { TotalBytesTransferred = sent });
                    }
                }
            }
            FtpResponse done = ReadResponse();
            if (done.Code >= 400)
            {
                throw new IOException(done.Message);
            }
        }

        public void Close()
        {
            if (control != null && control.Connected)
            {
                SendCommand("QUIT", false);
            }
            Dispose();
        }

        public void Dispose()
        {
            if (control != null)
            {
                control.Close();
            }
        }
    }
}
