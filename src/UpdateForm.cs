/*
 * Finds devices that can take a firmware update, lists them in a combo box, and flashes a chosen
 * firmware archive onto the one that is selected. A background thread probes every serial port in
 * passes, adding devices it finds and dropping those missed in a pass; network transmitters arrive
 * through the transmitter list given to a constructor or through AddTransmitter. The button
 * handler starts either an FtpUploader or a SerialUploader on its own thread, and before a serial
 * upload it stops the scanner and waits for it to exit. Both uploaders extract the
 * password-protected .dli entries from the archive. They report back through Invoke calls to
 * UpdateStatus, UpdateStatusLabel and the remove methods, and the serial uploader restarts
 * scanning with StartScanning. The threads share updateRunning, scanRunning and
 * foundSerialDevices.
 */
using Lesnikowski.FTP.Client;
using System;

using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

using Ionic.Zip;
using RdmProgrammer;

namespace Impostor
{
	public class UpdateForm : Form
	{
		/// <summary>
		/// These delegate types let background threads run the form's methods through
		/// Control.Invoke, so the controls are only touched on the UI thread.
		/// </summary>
		public delegate void AddDeviceDelegate(SerialDevice device);

		public delegate void AddTransmitterDelegate(Transmitter device);

		public delegate void RemoveDeviceDelegate(SerialDevice device);

		public delegate void RemoveTransmitterDelegate(Transmitter device);

		public delegate void StartScanningDelegate();

		public delegate void UpdateStatusDelegate(int bytesToTransfer, int bytesTransferred);

		public delegate void UpdateStatusLabelDelegate(string message);

		/// <summary>
		/// Holds one device found by the serial scan. Label is what the combo box displays, and
		/// SerialNumber, or the RDM UID for devices found by the RDM probe, is its key in
		/// foundSerialDevices.
		/// </summary>
		public class SerialDevice
		{
			public string FirmwareVersion
			{
				get;
				set;
			}

			public string ConnectedSerialPort
			{
				get;
				set;
			}

			public uint ProductId
			{
				get;
				set;
			}

			public string Label
			{
				get;
				set;
			}

			/// <summary>
			/// A Unix time. At the end of each scan pass, devices whose LastSeen is older than the
			/// start of that pass are removed.
			/// </summary>
			public long LastSeen
			{
				get;
				set;
			}

			public string SerialNumber
			{
				get;
				set;
			}

			public SerialDevice(string firmwareVersion, string connectedSerialPort, uint productId, string label, string serialNumber)
			{
				FirmwareVersion = firmwareVersion;
				ConnectedSerialPort = connectedSerialPort;
				ProductId = productId;
				Label = label;
				SerialNumber = serialNumber;
			}

			/// <summary>
			/// ComboBox shows items through ToString, so the list shows Label.
			/// </summary>
			public override string ToString()
			{
				return Label;
			}
		}

		/// <summary>
		/// Handles one serial upload on its own thread. memStream holds the entry being flashed,
		/// and serialPort is used only by the non-RDM path.
		/// </summary>
		private class SerialUploader
		{
			/// <summary>
			/// After the 8-byte header is dropped, an image must be an exact multiple of this size.
			/// A 14008-byte entry gives 14000 bytes, which is 100 packets.
			/// </summary>
			private static readonly int PACKET_LENGTH = 140;

			private SerialDevice device;

			private string zipFile;

			private UpdateForm parent;

			private MemoryStream memStream;

			private SerialPort serialPort;

			public SerialUploader(SerialDevice device, string zipFile, UpdateForm parent)
			{
				this.device = device;
				this.zipFile = zipFile;
				this.parent = parent;
			}

			public void SerialUpdateFromZipFile()
			{
				using (ZipFile zip = ZipFile.Read(zipFile))
				{
					// The password is the hex of distributor followed by the hex of ProductId,
					// each with its bytes reversed from GetBytes order so that the most
					// significant byte comes first. ProductId 4660 gives 00001234 for the second
					// half.
					string password = BitConverter.ToString(Utilities.ReverseArray(BitConverter.GetBytes(UpdateForm.distributor))).Replace("-", "") + BitConverter.ToString(Utilities.ReverseArray(BitConverter.GetBytes(device.ProductId))).Replace("-", "");
					zip.Password = password;
					foreach (ZipEntry file in zip)
					{
						if (file.FileName.EndsWith(".dli"))
						{
							try
							{
								// Each .dli entry gets a fresh stream, so no bytes from an earlier
								// entry are left in it.
								memStream = new MemoryStream();
								file.Extract(memStream);
								if (SerialUpdateFile())
								{
									// On success the device is dropped from the list and the known
									// devices, so a later scan adds it again with its new firmware
									// version.
									parent.Invoke(new RemoveDeviceDelegate(parent.RemoveDevice), new object[]
									{
										device
									});
									// The pair -1, -1 resets the progress bar and clears
									// updateRunning.
									parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new object[]
									{
										-1,
										-1
									});
									parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new object[]
									{
										"Update complete."
									});
									// Scanning restarts after a successful upload, and after an entry
									// that throws (below). When an upload fails, no new scan thread is
									// started here.
									parent.Invoke(new StartScanningDelegate(parent.StartScanning));
								}
								else
								{
									MessageBox.Show("Failed to upload firmware.");
									parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new object[]
									{
										-1,
										-1
									});
									parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new object[]
									{
										"Update failed."
									});
								}
							}
							catch (Exception)
							{
								// Any exception from extracting or flashing lands here, including
								// a wrong archive password. Scanning restarts and the remaining
								// entries are skipped.
								MessageBox.Show("Wrong firmware for selected product.");
								parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new object[]
								{
									-1,
									-1
								});
								parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new object[]
								{
									"Searching for devices..."
								});
								parent.Invoke(new StartScanningDelegate(parent.StartScanning));
								return;
							}
						}
					}
				}
			}

			/// <summary>
			/// Runs the full flash sequence for one extracted image and returns false at the first
			/// failed step, closing whichever port it opened. Products 4660 and 4661 go through the
			/// static RdmProgrammer calls, and every other product goes through the raw serial
			/// protocol below.
			/// </summary>
			private bool SerialUpdateFile()
			{
				parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new object[]
				{
					"Establishing connection with device..."
				});
				if (device.ProductId == 4660u || device.ProductId == 4661u)
				{
					if (RdmProgrammer.RdmProgrammer.OpenSerialPort(device.ConnectedSerialPort, 100))
					{
						RdmProgrammer.RdmProgrammer.MuteResponse muteResponse = RdmProgrammer.RdmProgrammer.MuteDevice();
						if (muteResponse == RdmProgrammer.RdmProgrammer.MuteResponse.NoResponse)
						{
							RdmProgrammer.RdmProgrammer.CloseSerialPort();
							return false;
						}
						// The bootloader is entered only after a Success mute. Any other response
						// that is not NoResponse goes straight on to erasing.
						if (muteResponse == RdmProgrammer.RdmProgrammer.MuteResponse.Success)
						{
							if (!RdmProgrammer.RdmProgrammer.EnterBootloaderMode())
							{
								RdmProgrammer.RdmProgrammer.CloseSerialPort();
								return false;
							}
						}
						if (!RdmProgrammer.RdmProgrammer.EraseFlash())
						{
							RdmProgrammer.RdmProgrammer.CloseSerialPort();
							return false;
						}
						// GetBuffer returns the whole backing array, which can be longer than the
						// data, so it is cut to Length before the 8-byte header is skipped. An
						// entry under 8 bytes gives a negative array size, which throws into the
						// caller's catch.
						byte[] tempBytes = memStream.GetBuffer();
						tempBytes = Utilities.SubArray(tempBytes, 0, (int)memStream.Length);
						byte[] modifiedBytes = new byte[tempBytes.Length - 8];
						Array.Copy(tempBytes, 8, modifiedBytes, 0, modifiedBytes.Length);
						tempBytes = modifiedBytes;
						int repeats = (int)Math.Ceiling((double)tempBytes.Length / SerialUploader.PACKET_LENGTH);
						if (repeats * SerialUploader.PACKET_LENGTH != tempBytes.Length)
						{
							RdmProgrammer.RdmProgrammer.CloseSerialPort();
							return false;
						}
						for (int i = 0; i < repeats; i++)
						{
							// Progress counts PACKET_LENGTH + 1 per packet and is reported before
							// each send. With 100 packets it shows 141 of 14100 first and ends at
							// 14100 of 14100.
							parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new object[]
							{
								repeats * (SerialUploader.PACKET_LENGTH + 1),
								(1 + i) * (SerialUploader.PACKET_LENGTH + 1)
							});
							// The whole image is passed with an offset and a length instead of
							// being copied packet by packet.
							if (!RdmProgrammer.RdmProgrammer.UploadBytes(tempBytes, i * SerialUploader.PACKET_LENGTH, SerialUploader.PACKET_LENGTH))
							{
								RdmProgrammer.RdmProgrammer.CloseSerialPort();
								return false;
							}
						}
						if (!RdmProgrammer.RdmProgrammer.ExitBootloader())
						{
							RdmProgrammer.RdmProgrammer.CloseSerialPort();
							return false;
						}
						RdmProgrammer.RdmProgrammer.CloseSerialPort();
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					// These are the same line settings the scanner uses, but the read timeout is
					// 5000 ms so the device has more time to answer each packet.
					serialPort = new SerialPort(device.ConnectedSerialPort);
					serialPort.BaudRate = 115200;
					serialPort.Parity = Parity.None;
					serialPort.StopBits = StopBits.Two;
					serialPort.DataBits = 8;
					serialPort.ReadTimeout = 5000;
					if (TryOpenSerialPort(100))
					{
						byte[] tempBytes = memStream.GetBuffer();
						tempBytes = Utilities.SubArray(tempBytes, 0, (int)memStream.Length);
						byte[] modifiedBytes = new byte[tempBytes.Length - 8];
						Array.Copy(tempBytes, 8, modifiedBytes, 0, modifiedBytes.Length);
						tempBytes = modifiedBytes;
						int repeats = (int)Math.Ceiling((double)tempBytes.Length / SerialUploader.PACKET_LENGTH);
						if (repeats * SerialUploader.PACKET_LENGTH != tempBytes.Length)
						{
							serialPort.Close();
							return false;
						}
						// This single command byte is sent before the first packet, and the reply
						// is read and discarded. If the device stays silent past the 5000 ms
						// ReadTimeout, the upload fails.
						serialPort.Write(new byte[]
						{
							101
						}, 0, 1);
						try
						{
							serialPort.ReadChar();
						}
						catch (TimeoutException)
						{
							serialPort.Close();
							return false;
						}
						for (int i = 0; i < repeats; i++)
						{
							parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new object[]
							{
								repeats * (SerialUploader.PACKET_LENGTH + 1),
								(1 + i) * (SerialUploader.PACKET_LENGTH + 1)
							});
							// Each packet is copied into its own array because UploadBytes adds a
							// command byte to whatever array it is given.
							byte[] bytesToUpload = new byte[SerialUploader.PACKET_LENGTH];
							Array.Copy(tempBytes, i * SerialUploader.PACKET_LENGTH, bytesToUpload, 0, SerialUploader.PACKET_LENGTH);
							if (!UploadBytes(bytesToUpload))
							{
								serialPort.Close();
								return false;
							}
						}
						serialPort.Close();
						return true;
					}
					else
					{
						return false;
					}
				}
			}

			/// <summary>
			/// Sends one packet after combining it with command byte 102. It succeeds only when the
			/// device answers with the character 1. Any other reply, a timeout or any other
			/// exception returns false.
			/// </summary>
			private bool UploadBytes(byte[] bytesToUpload)
			{
				try
				{
					bytesToUpload = Utilities.Add(102, bytesToUpload);
					serialPort.Write(bytesToUpload, 0, bytesToUpload.Length);
					char resp = (char)serialPort.ReadChar();
					if (resp == '1')
					{
						return true;
					}
					return false;
				}
				catch (Exception)
				{
					return false;
				}
			}

			/// <summary>
			/// Tries to open serialPort up to retries times, recursing once per failure.
			/// Thread.Sleep(0) only yields the rest of the time slice, so the attempts follow each
			/// other with almost no pause. A count of 0 returns false without trying.
			/// </summary>
			private bool TryOpenSerialPort(int retries)
			{
				if (retries == 0)
				{
					return false;
				}
				try
				{
					serialPort.Open();
					return true;
				}
				catch (Exception)
				{
					Thread.Sleep(0);
					return TryOpenSerialPort(retries - 1);
				}
			}
		}

		/// <summary>
		/// Handles one upload to a network transmitter on its own thread. It connects over FTP to
		/// the transmitter's address, logs in, uploads every .dli entry in binary mode, asks the
		/// device to reboot, and waits until the reboot is marked done before removing the
		/// transmitter from the list.
		/// </summary>
		private class FtpUploader
		{
			private Transmitter tx;

			private string zipFile;

			private UpdateForm parent;

			private MemoryStream memStream;

			/// <summary>
			/// The sum of all .dli entry sizes, used as the progress maximum across all files.
			/// </summary>
			private int totalBytesToTransfer;

			/// <summary>
			/// The bytes of the files that have finished uploading, so progress keeps adding up
			/// from one file to the next.
			/// </summary>
			private int totalBytesTransferred;

			/// <summary>
			/// These are tried in order with the first user name. The fallback account is tried
			/// only after all of them fail.
			/// </summary>
			private string[] passwords = new string[5]
			{
				"<ftp-password-1>",
				"<ftp-password-2>",
				"<ftp-password-3>",
				"<ftp-password-4>",
				"<ftp-password-5>"
			};

			public FtpUploader(Transmitter tx, string zipFile, UpdateForm parent)
			{
				this.tx = tx;
				this.zipFile = zipFile;
				this.parent = parent;
			}

			public void FtpUpdateFromZipFile()
			{
				using (Ftp client = new Ftp())
				{
					try
					{
						parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new object[]
						{
							"Establishing connection with device..."
						});
						// The address is the transmitter's IpAddress bytes joined with dots.
						client.Connect(Utilities.ArrayToSeparatedString(tx.IpAddress, '.'));
					}
					catch (Exception)
					{
						parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new object[]
						{
							"Update failed."
						});
						MessageBox.Show("Could not connect to device. Check IP settings");
						return;
					}
					client.Reader.ReadLine();
					bool loginSuccess = false;
					for (int i = 0; i < passwords.Length; i++)
					{
						string password = passwords[i];
						FtpResponse resp = client.SendCommand("USER novaupdater", false);
						// When the reply to USER carries code 220, one more line is read before
						// PASS is sent.
						if (resp.Code == 220)
						{
							client.Reader.ReadLine();
						}
						resp = client.SendCommand("PASS " + password, false);
						if (resp.Code == 230)
						{
							loginSuccess = true;
							break;
						}
					}
					if (!loginSuccess)
					{
						client.SendCommand("USER novatrx", false);
						FtpResponse resp = client.SendCommand("PASS <ftp-password-fallback>", false);
						if (resp.Code == 230)
						{
							loginSuccess = true;
						}
					}
					if (!loginSuccess)
					{
						parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new object[]
						{
							"Update failed."
						});
						MessageBox.Show("Could not connect to device. Check IP settings");
					}
					else
					{
						// The RFMT command goes before any upload and RBOT after all of them.
						// Their replies are not checked.
						FtpResponse resp = client.SendCommand("RFMT", false);
						client.Mode = FtpMode.Binary;
						client.Progress += new EventHandler<ProgressEventArgs>(client_Progress);
						ZipFile zip = ZipFile.Read(zipFile);
						try
						{
							// Unlike the serial path, the product ID half is the transmitter's
							// ProductId bytes written as hex in their stored order, not reversed.
							zip.Password = BitConverter.ToString(Utilities.ReverseArray(BitConverter.GetBytes(UpdateForm.distributor))).Replace("-", "") + BitConverter.ToString(tx.ProductId).Replace("-", "");
							// The first pass only adds up sizes, so the progress bar knows its
							// maximum before the first byte is sent.
							foreach (ZipEntry file in zip)
							{
								if (file.FileName.EndsWith(".dli"))
								{
									totalBytesToTransfer += (int)file.UncompressedSize;
								}
							}
							foreach (ZipEntry file in zip)
							{
								if (file.FileName.EndsWith(".dli"))
								{
									try
									{
										memStream = new MemoryStream();
										file.Extract(memStream);
										FtpUploadFile(file.FileName, tx, client);
										// This runs after each upload, so client_Progress adds the
										// current file's bytes on top of the files already sent.
										// With two 1000-byte entries, 300 bytes into the second
										// one shows 1300 of 2000.
										totalBytesTransferred += (int)memStream.Length;
									}
									catch (Exception ex)
									{
										// A failure here ends the whole update. The finally still
										// disposes the archive, and the using block closes the FTP
										// client.
										MessageBox.Show(ex.Message);
										parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new object[]
										{
											"Searching for devices..."
										});
										return;
									}
								}
							}
						}
						finally
						{
							if (zip != null)
							{
								zip.Dispose();
							}
						}
						// The pair 0, 0 switches the bar to marquee style, since the flashing time
						// is unknown.
						parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new object[]
						{
							0,
							0
						});
						parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new object[]
						{
							"Flashing device..."
						});
						resp = client.SendCommand("RBOT", false);
						// The reboot time is recorded, then this thread polls every 100 ms until
						// something else sets TimeAtLastReboot back to 0.
						tx.TimeAtLastReboot = Utilities.GetCurrentUnixTime();
						try
						{
							client.Close();
						}
						catch (Exception)
						{
						}
						while (tx.TimeAtLastReboot != 0L)
						{
							Thread.Sleep(100);
						}
						// The transmitter is removed from the list and from Transport after it has
						// rebooted.
						parent.Invoke(new UpdateForm.RemoveTransmitterDelegate(parent.RemoveTransmitter), new object[]
						{
							tx
						});
						parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new object[]
						{
							-1,
							-1
						});
						parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new object[]
						{
							"Update complete."
						});
					}
				}
			}

			/// <summary>
			/// Raised by the Ftp client while Upload runs. It adds the bytes of the file in
			/// progress to totalBytesTransferred to report overall progress.
			/// </summary>
			private void client_Progress(object sender, ProgressEventArgs e)
			{
				parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new object[]
				{
					totalBytesToTransfer,
					(int)e.TotalBytesTransferred + totalBytesTransferred
				});
			}

			/// <summary>
			/// Uploads the extracted entry, cut to its real length, under the entry's own file
			/// name. No header is dropped here, unlike the serial path.
			/// </summary>
			private void FtpUploadFile(string fileName, Transmitter tx, Ftp client)
			{
				byte[] tempBytes = memStream.GetBuffer();
				tempBytes = Utilities.SubArray(tempBytes, 0, (int)memStream.Length);
				client.Upload(fileName, tempBytes);
			}
		}

		private const int DISTRIBUTOR = 0;

		/// <summary>
		/// Set on the UI thread before a serial upload so the scan loop exits. UpdateStatus clears
		/// it, and the scan thread reads it.
		/// </summary>
		private bool updateRunning;

		/// <summary>
		/// Supplies the first half of the archive password in both uploaders.
		/// </summary>
		private static int distributor;

		/// <summary>
		/// StartScanning replaces this with a new thread each time scanning resumes.
		/// </summary>
		private Thread scanThread;

		private IContainer components;

		private Label label1;

		private ComboBox comboBox1;

		private OpenFileDialog openFileDialog1;

		private Button button1;

		private ProgressBar progressBar1;

		private Label label2;

		private Label statusLabel;

		/// <summary>
		/// Maps product IDs to display names. The serial scan keeps only devices whose ID is in
		/// this map. Dictionary.Add throws on a duplicate key, so this runs once per form, after
		/// the field initializer has created the dictionary.
		/// </summary>
		private void PopulateDictionary()
		{
			serialProducts.Add(268435713u, "Nova TX");
			serialProducts.Add(268435714u, "Nova RX");
			serialProducts.Add(268435729u, "OEM TX");
			serialProducts.Add(268435730u, "OEM RX");
			serialProducts.Add(268435731u, "OEM RX");
			serialProducts.Add(268435970u, "Nova RX RDM");
			serialProducts.Add(268435986u, "OEM RX RDM");
			serialProducts.Add(268436226u, "Outdoor RX");
			serialProducts.Add(268436227u, "Slim RX");
			serialProducts.Add(268436230u, "OEM DMX FX");
			serialProducts.Add(268436231u, "OEM RDM FX");
			serialProducts.Add(268436234u, "OEM DMX FX");
			serialProducts.Add(4660u, "DALI Interface");
			serialProducts.Add(4661u, "DALI Interface");
		}

		private Dictionary<uint, string> serialProducts = new Dictionary<uint, string>();

		/// <summary>
		/// Keyed by serial number string or RDM UID. The scan thread adds to it and refreshes it,
		/// while RemoveDevice removes entries on the UI thread.
		/// </summary>
		private Dictionary<string, SerialDevice> foundSerialDevices = new Dictionary<string, SerialDevice>();

		/// <summary>
		/// Cleared when the form closes. The scan loop checks it only between passes.
		/// </summary>
		private bool scanRunning = true;

		public UpdateForm()
		{
			InitializeComponent();
			PopulateDictionary();
			// The Transport singleton gets this form as its parent before Initialize is called.
			Transport transport = Transport.Instance;
			transport.Parent = this;
			transport.Initialize();
			// Only this constructor sets up Transport; the other uses the one its caller set up.
			scanThread = new Thread(ScanForSerialDevices);
			scanThread.Start();
		}

		/// <summary>
		/// Pre-fills the list with the transmitters passed in and selects the first of them, if
		/// any.
		/// </summary>
		public UpdateForm(List<Transmitter> transmitters)
		{
			InitializeComponent();
			PopulateDictionary();
			foreach (Transmitter t in transmitters)
			{
				comboBox1.Items.Add(t);
			}
			if (comboBox1.Items.Count > 0)
			{
				comboBox1.SelectedIndex = 0;
			}
			scanThread = new Thread(ScanForSerialDevices);
			scanThread.Start();
		}

		/// <summary>
		/// Selects the new item only when it is the first one in the list.
		/// </summary>
		public void AddTransmitter(Transmitter device)
		{
			comboBox1.Items.Add(device);
			if (comboBox1.Items.Count == 1)
			{
				comboBox1.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Removes the transmitter from both Transport and the list. The selection is reset only
		/// when exactly one item is left.
		/// </summary>
		public void RemoveTransmitter(Transmitter device)
		{
			Transport.Instance.RemoveTransmitter(device);
			comboBox1.Items.Remove(device);
			if (comboBox1.Items.Count == 1)
			{
				comboBox1.SelectedIndex = 0;
			}
		}

		public void AddDevice(SerialDevice device)
		{
			comboBox1.Items.Add(device);
			if (comboBox1.Items.Count == 1)
			{
				comboBox1.SelectedIndex = 0;
			}
		}

		public void RemoveDevice(SerialDevice device)
		{
			// Removing the key lets a later scan pass add the device again as new.
			foundSerialDevices.Remove(device.SerialNumber);
			comboBox1.Items.Remove(device);
			if (comboBox1.Items.Count == 1)
			{
				comboBox1.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Repeats scan passes until the form closes or an update starts, with both checked only at
		/// the top of a pass. Each pass records its start time, tries the serial protocol on every
		/// port and then, if no device was added there, an RDM probe. At the end it removes devices
		/// whose LastSeen is older than the pass start, which means they were not seen in this
		/// pass.
		/// </summary>
		private void ScanForSerialDevices()
		{
			while (scanRunning && !updateRunning)
			{
				long now = Utilities.GetCurrentUnixTime();
				string[] ports = SerialPort.GetPortNames();
				for (int i = 0; i < ports.Length; i++)
				{
					string p = ports[i];
					bool deviceAdded = false;
					SerialPort searchPort = new SerialPort(p);
					searchPort.BaudRate = 115200;
					searchPort.Parity = Parity.None;
					searchPort.StopBits = StopBits.Two;
					searchPort.DataBits = 8;
					searchPort.ReadTimeout = 1000;
					try
					{
						byte[] tempBytes = new byte[0];
						searchPort.Open();
						// The device has to answer the command byte 45 with a plus sign. Any other
						// reply or a 1 s timeout means no device of this kind, and the RDM probe
						// runs on this port.
						searchPort.Write(new byte[]
						{
							45
						}, 0, 1);
						char response = (char)searchPort.ReadChar();
						if (response == '+')
						{
							searchPort.Write(new byte[]
							{
								63
							}, 0, 1);
							tempBytes = SerialPortReadWrapper(ref searchPort, 4);
							// The 4 reply bytes are read as the product ID in little-endian order.
							// A short read throws here and is swallowed by the catch.
							uint productId = BitConverter.ToUInt32(tempBytes, 0);
							string firmware = "";
							if (serialProducts.ContainsKey(productId))
							{
								searchPort.Write(new byte[]
								{
									118
								}, 0, 1);
								tempBytes = SerialPortReadWrapper(ref searchPort, 4);
								// The version comes from reply bytes 1 to 3 in reverse order.
								// Bytes 1, 2 and 3 equal to 3, 2 and 1 give 1.2.3, and all 255
								// means no firmware.
								tempBytes = Utilities.ReverseArray(Utilities.SubArray(tempBytes, 1, 3));
								firmware = Utilities.ArrayToSeparatedString(tempBytes, '.');
								if (firmware == "255.255.255")
								{
									firmware = "No firmware";
								}
								string label = serialProducts[productId] + " (" + firmware + ")";
								searchPort.Write(new byte[]
								{
									110
								}, 0, 1);
								tempBytes = SerialPortReadWrapper(ref searchPort, 14);
								string serialNumber = Utilities.ArrayToString(tempBytes);
								// Devices are keyed by serial number, so a device already known
								// only gets its LastSeen refreshed. deviceAdded stays false in
								// that case, so the RDM probe also runs on this port.
								if (foundSerialDevices.ContainsKey(serialNumber))
								{
									foundSerialDevices[serialNumber].LastSeen = Utilities.GetCurrentUnixTime();
								}
								else
								{
									SerialDevice newDevice = new SerialDevice(firmware, p, productId, label, serialNumber);
									newDevice.LastSeen = Utilities.GetCurrentUnixTime();
									foundSerialDevices.Add(serialNumber, newDevice);
									Invoke(new AddDeviceDelegate(AddDevice), new object[]
									{
										newDevice
									});
									deviceAdded = true;
								}
							}
						}
					}
					catch (Exception)
					{
					}
					finally
					{
						// The port is always closed, and the 500 ms pause comes before the RDM
						// probe opens it again.
						searchPort.Close();
						Thread.Sleep(500);
					}
					if (!deviceAdded)
					{
						try
						{
							RdmProgrammer.RdmProgrammer.OpenSerialPort(p, 5);
							RdmProgrammer.RdmProgrammer.UnMuteAll();
							if (RdmProgrammer.RdmProgrammer.PerformDiscovery())
							{
								RdmProgrammer.RdmProgrammer.MuteResponse resp = RdmProgrammer.RdmProgrammer.MuteDevice();
								// The probe goes on when one device answers the mute, or when
								// several do.
								if (resp == RdmProgrammer.RdmProgrammer.MuteResponse.Success || resp == RdmProgrammer.RdmProgrammer.MuteResponse.MultipleResponses)
								{
									RdmResponse info = RdmProgrammer.RdmProgrammer.GetDeviceInfo();
									// The product ID is big-endian in parameter bytes 2 and 3.
									// Bytes 0x12 and 0x35 give 4661, and 4660 and 4661 are both
									// mapped to 4661 so they share one label.
									ushort productId = (ushort)((info.ParameterData[2] << 8) | info.ParameterData[3]);
									if (productId == 4660 || productId == 4661)
									{
										productId = 4661;
										string firmware = "N/A";
										// The firmware version is read from the device info only
										// when a single device answered. Otherwise it is shown as
										// N/A.
										if (resp == RdmProgrammer.RdmProgrammer.MuteResponse.Success)
										{
											firmware = string.Format("{0}.{1}.{2}", info.ParameterData[7], info.ParameterData[8], info.ParameterData[9]);
										}
										if (foundSerialDevices.ContainsKey(RdmProgrammer.RdmProgrammer.GetCurrentUid()))
										{
											foundSerialDevices[RdmProgrammer.RdmProgrammer.GetCurrentUid()].LastSeen = Utilities.GetCurrentUnixTime();
										}
										else
										{
											string label = serialProducts[productId] + " (" + firmware + ")";
											SerialDevice newDevice = new SerialDevice(firmware, p, productId, label, RdmProgrammer.RdmProgrammer.GetCurrentUid());
											newDevice.LastSeen = Utilities.GetCurrentUnixTime();
											foundSerialDevices.Add(RdmProgrammer.RdmProgrammer.GetCurrentUid(), newDevice);
											Invoke(new AddDeviceDelegate(AddDevice), new object[]
											{
												newDevice
											});
											deviceAdded = true;
										}
									}
								}
							}
						}
						catch (Exception)
						{
						}
						finally
						{
							RdmProgrammer.RdmProgrammer.CloseSerialPort();
						}
					}
				}
				// Removal is skipped if an update began during the pass. Stale keys are gathered
				// first, because RemoveDevice changes the dictionary and Keys cannot be changed
				// while it is being enumerated.
				if (!updateRunning)
				{
					List<string> devicesToRemove = new List<string>();
					foreach (string serialNumber in foundSerialDevices.Keys)
					{
						if (foundSerialDevices[serialNumber].LastSeen < now)
						{
							devicesToRemove.Add(serialNumber);
						}
					}
					foreach (string serialNumber in devicesToRemove)
					{
						SerialDevice staleDevice = foundSerialDevices[serialNumber];
						try
						{
							Invoke(new RemoveDeviceDelegate(RemoveDevice), new object[]
							{
								staleDevice
							});
						}
						catch (InvalidOperationException)
						{
							// The window was closed during the pass.
						}
					}
					devicesToRemove.Clear();
				}
				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// SerialPort.Read can return fewer bytes than asked for, so this recurses for the rest
		/// until nothing is left. Asking for 14 and getting 6 leads to one more call for 8. An
		/// exception at any level returns an empty array for that level, so the result can be
		/// shorter than requested.
		/// </summary>
		private byte[] SerialPortReadWrapper(ref SerialPort portToReadFrom, ushort bytesToRead)
		{
			if (bytesToRead < 1)
			{
				return new byte[0];
			}
			try
			{
				byte[] byteArr = new byte[bytesToRead];
				int bytesRead = portToReadFrom.Read(byteArr, 0, bytesToRead);
				byteArr = Utilities.SubArray(byteArr, 0, bytesRead);
				int length = 0;
				return Utilities.MergeArrays(byteArr, SerialPortReadWrapper(ref portToReadFrom, (ushort)(bytesToRead - bytesRead)), ref length);
			}
			catch (Exception)
			{
				return new byte[0];
			}
		}

		private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// The ShowDialog result is ignored. A cancelled dialog leaves FileName empty, and that
		/// empty name is what stops the upload. An FTP upload runs while scanning continues, and a
		/// transmitter in DHCP mode is refused.
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
		{
			openFileDialog1.FileName = "";
			openFileDialog1.Filter = "CRMX Firmware files (*.crmx)|*.crmx";
			openFileDialog1.CheckFileExists = true;
			openFileDialog1.ShowDialog();
			string path = openFileDialog1.FileName;
			if (path != "" && comboBox1.Items.Count > 0)
			{
				object selected = comboBox1.SelectedItem;
				if (selected is Transmitter)
				{
					Transmitter tx = (Transmitter)selected;
					if (tx.Dhcp)
					{
						MessageBox.Show("Transmitter is in DHCP mode. Please deactivate DHCP and reconnect.");
						return;
					}
					FtpUploader upload = new FtpUploader(tx, path, this);
					Thread ftpThread = new Thread(upload.FtpUpdateFromZipFile);
					ftpThread.Start();
				}
				else
				{
					if (selected is SerialDevice)
					{
						// Setting the flag makes the scan loop exit. The wait below keeps the
						// scanner and the uploader from using the same port at the same time, and
						// handles the scanner's Invoke calls meanwhile so that its pass can end.
						updateRunning = true;
						try
						{
							// DoEvents handles the scanner's pending Invoke calls. Without it, the
							// scanner would block on Invoke and the UI thread would wait forever.
							while (scanThread.IsAlive)
							{
								Application.DoEvents();
								Thread.Sleep(100);
							}
						}
						catch (Exception)
						{
						}
						SerialDevice device = (SerialDevice)selected;
						SerialUploader serialUpload = new SerialUploader(device, path, this);
						Thread serialThread = new Thread(serialUpload.SerialUpdateFromZipFile);
						serialThread.Start();
					}
				}
			}
		}

		/// <summary>
		/// Two sentinel pairs clear updateRunning: -1, -1 resets the bar to blocks at 0, and 0, 0
		/// switches it to marquee. Any other pair sets Maximum before Value, because ProgressBar
		/// throws when Value is above Maximum, for example 141 of 14100.
		/// </summary>
		public void UpdateStatus(int bytesToTransfer, int bytesTransferred)
		{
			if (bytesToTransfer == -1 && bytesTransferred == -1)
			{
				updateRunning = false;
				progressBar1.Style = ProgressBarStyle.Blocks;
				progressBar1.Value = 0;
				return;
			}
			if (bytesToTransfer == 0 && bytesTransferred == 0)
			{
				updateRunning = false;
				progressBar1.Style = ProgressBarStyle.Marquee;
				progressBar1.MarqueeAnimationSpeed = 30;
				return;
			}
			statusLabel.Text = bytesTransferred + " of " + bytesToTransfer + " bytes transferred";
			progressBar1.Maximum = bytesToTransfer;
			progressBar1.Value = bytesTransferred;
		}

		/// <summary>
		/// A stopped thread cannot be restarted, so each resume creates a new one. Uploader threads
		/// call this through Invoke.
		/// </summary>
		public void StartScanning()
		{
			scanThread = new Thread(ScanForSerialDevices);
			scanThread.Start();
		}

		public void UpdateStatusLabel(string message)
		{
			statusLabel.Text = message;
		}

		private void UpdateForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// The scan loop ends only after its current pass finishes. Transport is stopped here
			// for both constructors.
			scanRunning = false;
			Transport.Instance.Stop();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Lays out the form and connects the combo box, button and FormClosing handlers to their
		/// methods.
		/// </summary>
		private void InitializeComponent()
		{
			label1 = new Label();
			comboBox1 = new ComboBox();
			openFileDialog1 = new OpenFileDialog();
			button1 = new Button();
			progressBar1 = new ProgressBar();
			label2 = new Label();
			statusLabel = new Label();
			SuspendLayout();
			label1.AutoSize = true;
			label1.Location = new Point(12, 15);
			label1.Name = "label1";
			label1.Size = new Size(44, 13);
			label1.TabIndex = 0;
			label1.Text = "Device:";
			comboBox1.FormattingEnabled = true;
			comboBox1.Location = new Point(62, 12);
			comboBox1.Name = "comboBox1";
			comboBox1.Size = new Size(148, 21);
			comboBox1.TabIndex = 1;
			comboBox1.SelectedIndexChanged += new EventHandler(comboBox1_SelectedIndexChanged);
			openFileDialog1.FileName = "openFileDialog1";
			button1.Location = new Point(216, 10);
			button1.Name = "button1";
			button1.Size = new Size(97, 23);
			button1.TabIndex = 2;
			button1.Text = "Select Firmware";
			button1.UseVisualStyleBackColor = true;
			button1.Click += new EventHandler(button1_Click);
			progressBar1.Location = new Point(15, 39);
			progressBar1.Name = "progressBar1";
			progressBar1.Size = new Size(298, 23);
			progressBar1.TabIndex = 3;
			label2.AutoSize = true;
			label2.Location = new Point(15, 69);
			label2.Name = "label2";
			label2.Size = new Size(40, 13);
			label2.TabIndex = 4;
			label2.Text = "Status:";
			statusLabel.AutoSize = true;
			statusLabel.Location = new Point(61, 69);
			statusLabel.Name = "statusLabel";
			statusLabel.Size = new Size(119, 13);
			statusLabel.TabIndex = 5;
			statusLabel.Text = "Searching for devices...";
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(326, 99);
			Controls.Add(statusLabel);
			Controls.Add(label2);
			Controls.Add(progressBar1);
			Controls.Add(button1);
			Controls.Add(comboBox1);
			Controls.Add(label1);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "UpdateForm";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Firmware Upgrade";
			FormClosing += new FormClosingEventHandler(UpdateForm_FormClosing);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
