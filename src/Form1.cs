/*
 * Main window that lists Transmitter objects and edits the settings of the selected one. The
 * constructor builds the controls, then gives this form to the shared Transport.Instance as Parent
 * and calls Initialize. AddDevice and TransmitterIsOnline, whose signatures the two delegate types
 * match, put transmitters into the list. Selecting an entry copies its properties into the editing
 * controls; Apply copies them back and calls ApplySettingsAndRestart, and Identify calls Identify
 * on the selection. Update firmware passes every listed transmitter to a modal UpdateForm and then
 * closes this window, and any close stops the transport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Impostor
{
	public class Form1 : Form
	{
		public delegate void AddDeviceDelegate(Transmitter device);

		public delegate void TransmitterIsOnlineDelegate(Transmitter device);

		private ListBox listBox1;

		private TextBox labelTextBox;

		private ComboBox powerComboBox;

		private CheckBox proxyCheckBox;

		private ComboBox protocolComboBox;

		private ComboBox modeComboBox;

		private NumericUpDown subNetUpDown;

		private NumericUpDown universeUpDown;

		private NumericUpDown priorityUpDown;

		private TextBox ipTextBox;

		private TextBox maskTextBox;

		private CheckBox dhcpCheckBox;

		private Button identifyButton;

		private Button applyButton;

		private Button updateButton;

		public Form1()
		{
			InitializeComponent();
			Transport.Instance.Parent = this;
			Transport.Instance.Initialize();
		}

		public void AddDevice(Transmitter device)
		{
			listBox1.Items.Add(device);
			// Only the first transmitter added is selected automatically; setting SelectedIndex
			// raises SelectedIndexChanged, which fills the editing controls.
			if (listBox1.Items.Count == 1)
			{
				listBox1.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Called when a unit announces itself again after a restart, with the settings it now has.
		/// </summary>
		public void TransmitterIsOnline(Transmitter device)
		{
			int index = listBox1.Items.IndexOf(device);
			if (index >= 0)
			{
				// IndexOf matches by Equals; storing the object back at its index makes the list
				// show its new text, and afterwards SelectedItem is this object if its row is
				// selected.
				listBox1.Items[index] = device;
			}
			if (listBox1.SelectedItem == device)
			{
				ShowSettings(device);
			}
		}

		private void ShowSettings(Transmitter tx)
		{
			labelTextBox.Text = tx.DeviceLabel;
			powerComboBox.SelectedItem = tx.Power;
			proxyCheckBox.Checked = tx.ProxyEnabled;
			protocolComboBox.SelectedItem = tx.EProtocol;
			modeComboBox.SelectedItem = tx.PortMode;
			// The maximums set in InitializeComponent (255, 65535, 255) span the byte and ushort
			// ranges that applyButton_Click casts back to.
			subNetUpDown.Value = tx.SubNet;
			universeUpDown.Value = tx.Universe;
			priorityUpDown.Value = tx.Priority;
			ipTextBox.Text = Utilities.ArrayToSeparatedString(tx.IpAddress, '.');
			maskTextBox.Text = Utilities.ArrayToSeparatedString(tx.SubNetMask, '.');
			dhcpCheckBox.Checked = tx.Dhcp;
		}

		private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The as cast yields null when nothing is selected, so the handlers do nothing without
			// a selection.
			Transmitter tx = listBox1.SelectedItem as Transmitter;
			if (tx != null)
			{
				ShowSettings(tx);
			}
		}

		private void identifyButton_Click(object sender, EventArgs e)
		{
			Transmitter tx = listBox1.SelectedItem as Transmitter;
			if (tx != null)
			{
				tx.Identify();
			}
		}

		private void applyButton_Click(object sender, EventArgs e)
		{
			Transmitter tx = listBox1.SelectedItem as Transmitter;
			IPAddress ip;
			IPAddress mask;
			if (tx == null)
			{
				return;
			}
			// A parse failure returns before any property is assigned, so the transmitter keeps
			// all its old values.
			if (!IPAddress.TryParse(ipTextBox.Text, out ip) || !IPAddress.TryParse(maskTextBox.Text, out mask))
			{
				MessageBox.Show("Enter the IP address and mask as four numbers separated by dots.");
				return;
			}
			tx.DeviceLabel = labelTextBox.Text;
			// These DropDownList combos are bound to Enum.GetValues, so SelectedItem holds a boxed
			// value of exactly the enum type being cast to.
			tx.Power = (Transmitter.OutputPower)powerComboBox.SelectedItem;
			tx.ProxyEnabled = proxyCheckBox.Checked;
			tx.EProtocol = (Transmitter.Protocol)protocolComboBox.SelectedItem;
			tx.PortMode = (Transmitter.Mode)modeComboBox.SelectedItem;
			tx.SubNet = (byte)subNetUpDown.Value;
			tx.Universe = (ushort)universeUpDown.Value;
			tx.Priority = (byte)priorityUpDown.Value;
			tx.IpAddress = ip.GetAddressBytes();
			tx.SubNetMask = mask.GetAddressBytes();
			tx.Dhcp = dhcpCheckBox.Checked;
			tx.ApplySettingsAndRestart();
		}

		private void updateButton_Click(object sender, EventArgs e)
		{
			List<Transmitter> transmitters = new List<Transmitter>();
			foreach (Transmitter tx in listBox1.Items)
			{
				transmitters.Add(tx);
			}
			new UpdateForm(transmitters).ShowDialog();
			// The update window stops the transport when it closes, so this window closes too.
			Close();
		}

		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			Transport.Instance.Stop();
		}

		private void InitializeComponent()
		{
			listBox1 = new ListBox();
			labelTextBox = new TextBox();
			powerComboBox = new ComboBox();
			proxyCheckBox = new CheckBox();
			protocolComboBox = new ComboBox();
			modeComboBox = new ComboBox();
			subNetUpDown = new NumericUpDown();
			universeUpDown = new NumericUpDown();
			priorityUpDown = new NumericUpDown();
			ipTextBox = new TextBox();
			maskTextBox = new TextBox();
			dhcpCheckBox = new CheckBox();
			identifyButton = new Button();
			applyButton = new Button();
			updateButton = new Button();
			SuspendLayout();
			listBox1.Location = new Point(12, 12);
			listBox1.Name = "listBox1";
			listBox1.Size = new Size(200, 290);
			listBox1.SelectedIndexChanged += new EventHandler(listBox1_SelectedIndexChanged);
			Control[] fields = new Control[] { labelTextBox, powerComboBox, proxyCheckBox, protocolComboBox, modeComboBox, subNetUpDown, universeUpDown, priorityUpDown, ipTextBox, maskTextBox, dhcpCheckBox };
			string[] names = new string[] { "Label:", "Output power:", "Proxy:", "Protocol:", "Port mode:", "Subnet:", "Universe:", "Priority:", "IP address:", "Mask:", "DHCP:" };
			for (int i = 0; i < fields.Length; i++)
			{
				Label label = new Label();
				label.AutoSize = true;
				label.Location = new Point(222, 15 + 26 * i);
				label.Text = names[i];
				fields[i].Location = new Point(310, 12 + 26 * i);
				fields[i].Size = new Size(160, 21);
				fields[i].TabIndex = i + 1;
				Controls.Add(label);
				Controls.Add(fields[i]);
			}
			labelTextBox.Name = "labelTextBox";
			labelTextBox.MaxLength = 30;
			powerComboBox.Name = "powerComboBox";
			powerComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			powerComboBox.DataSource = Enum.GetValues(typeof(Transmitter.OutputPower));
			proxyCheckBox.Name = "proxyCheckBox";
			protocolComboBox.Name = "protocolComboBox";
			protocolComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			protocolComboBox.DataSource = Enum.GetValues(typeof(Transmitter.Protocol));
			modeComboBox.Name = "modeComboBox";
			modeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			modeComboBox.DataSource = Enum.GetValues(typeof(Transmitter.Mode));
			subNetUpDown.Name = "subNetUpDown";
			subNetUpDown.Maximum = 255;
			universeUpDown.Name = "universeUpDown";
			universeUpDown.Maximum = 65535;
			priorityUpDown.Name = "priorityUpDown";
			priorityUpDown.Maximum = 255;
			ipTextBox.Name = "ipTextBox";
			maskTextBox.Name = "maskTextBox";
			dhcpCheckBox.Name = "dhcpCheckBox";
			identifyButton.Location = new Point(12, 310);
			identifyButton.Name = "identifyButton";
			identifyButton.Size = new Size(97, 23);
			identifyButton.TabIndex = 12;
			identifyButton.Text = "Identify";
			identifyButton.Click += new EventHandler(identifyButton_Click);
			applyButton.Location = new Point(115, 310);
			applyButton.Name = "applyButton";
			applyButton.Size = new Size(97, 23);
			applyButton.TabIndex = 13;
			applyButton.Text = "Apply";
			applyButton.Click += new EventHandler(applyButton_Click);
			updateButton.Location = new Point(355, 310);
			updateButton.Name = "updateButton";
			updateButton.Size = new Size(115, 23);
			updateButton.TabIndex = 14;
			updateButton.Text = "Update firmware";
			updateButton.Click += new EventHandler(updateButton_Click);
			ClientSize = new Size(482, 345);
			Controls.Add(listBox1);
			Controls.Add(identifyButton);
			Controls.Add(applyButton);
			Controls.Add(updateButton);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			Name = "Form1";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Transmitters";
			FormClosing += new FormClosingEventHandler(Form1_FormClosing);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
