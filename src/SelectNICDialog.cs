/*
 * Modal picker listing the given IP addresses with the first one preselected; after OK,
 * SelectedIpAddress returns the highlighted entry.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Impostor
{
	public class SelectNICDialog : Form
	{
		private Label label1;

		private ListBox listBox1;

		private Button okButton;

		private Button cancelButton;

		public IPAddress SelectedIpAddress
		{
			get { return (IPAddress)listBox1.SelectedItem; }
		}

		public SelectNICDialog(List<IPAddress> addresses)
		{
			InitializeComponent();
			foreach (IPAddress address in addresses)
			{
				listBox1.Items.Add(address);
			}
			// An empty address list makes this assignment throw, since index 0 is out of range.
			listBox1.SelectedIndex = 0;
		}

		private void InitializeComponent()
		{
			label1 = new Label();
			listBox1 = new ListBox();
			okButton = new Button();
			cancelButton = new Button();
			SuspendLayout();
			label1.AutoSize = true;
			label1.Location = new Point(12, 9);
			label1.Name = "label1";
			label1.Text = "Select the network card to use:";
			listBox1.Location = new Point(12, 28);
			listBox1.Name = "listBox1";
			listBox1.Size = new Size(220, 82);
			listBox1.TabIndex = 0;
			okButton.DialogResult = DialogResult.OK;
			okButton.Location = new Point(76, 118);
			okButton.Name = "okButton";
			okButton.Size = new Size(75, 23);
			okButton.TabIndex = 1;
			okButton.Text = "OK";
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.Location = new Point(157, 118);
			cancelButton.Name = "cancelButton";
			cancelButton.Size = new Size(75, 23);
			cancelButton.TabIndex = 2;
			cancelButton.Text = "Cancel";
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new Size(244, 153);
			Controls.Add(label1);
			Controls.Add(listBox1);
			Controls.Add(okButton);
			Controls.Add(cancelButton);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "SelectNICDialog";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Network card";
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
