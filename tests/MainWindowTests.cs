using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Impostor.Tests
{
	/// <summary>
	/// The main window as Impostor.exe opens it, and the update window it opens with its
	/// transmitters, against the stand-ins of the harness (one network card).
	/// </summary>
	public class MainWindowFixture : IDisposable
	{
		public readonly Ui Ui = new Ui(() => new Form1());

		/// <summary>
		/// Names of the list entries just after both units are first listed, sorted so the order of
		/// their announcements does not matter. They are read once here because a later test
		/// renames Stage right.
		/// </summary>
		public readonly string[] FirstListed;

		public readonly UpdateForm Updater;

		public MainWindowFixture()
		{
			ListBox list = Ui.Find<ListBox>(Ui.Window, "listBox1");
			Ui.WaitFor(() => list.Items.Count == 2, "two transmitters are listed");
			FirstListed = Ui.Get(() => list.Items.Cast<object>().Select(t => t.ToString()).OrderBy(t => t).ToArray());
			Updater = Ui.Get(() =>
			{
				// The update window gets the transmitters listed at this moment, so it starts from
				// the same two units as the main window.
				UpdateForm updater = new UpdateForm(list.Items.Cast<Transmitter>().ToList());
				updater.Show();
				return updater;
			});
		}

		public void Dispose()
		{
			Ui.Dispose();
		}
	}

	public class MainWindowTests : IClassFixture<MainWindowFixture>
	{
		private readonly MainWindowFixture fixture;

		private readonly Ui ui;

		private readonly UpdateForm updater;

		public MainWindowTests(MainWindowFixture fixture)
		{
			this.fixture = fixture;
			ui = fixture.Ui;
			updater = fixture.Updater;
		}

		private static int LogCount(string line)
		{
			string log = Path.Combine(Ui.Stubs, "transmitter.log");
			return File.Exists(log) ? File.ReadAllLines(log).Count(l => l == line) : 0;
		}

		/// <summary>
		/// Selects the entry whose MAC formats to the given text and returns it, so the window's
		/// controls then act on that unit.
		/// </summary>
		private Transmitter Select(string mac)
		{
			ListBox list = Ui.Find<ListBox>(ui.Window, "listBox1");
			return ui.Get(() =>
			{
				Transmitter tx = list.Items.Cast<Transmitter>().First(t => BitConverter.ToString(t.MacAddress) == mac);
				list.SelectedItem = tx;
				return tx;
			});
		}

		private void WaitForStatus(string status)
		{
			Label label = Ui.Find<Label>(updater, "statusLabel");
			ui.WaitFor(() => label.Text == status, "the status reads " + status, 90);
		}

		[Fact]
		public void ListsAnnouncedTransmittersWithLabelAndFirmware()
		{
			Assert.Equal(new[] { "Stage left (1.4.2)", "Stage right (1.3.0)" }, fixture.FirstListed);
		}

		[Fact]
		public void IdentifyStartsThenStops()
		{
			// The counts are taken first because the log only grows, so only an increase of one
			// proves this click reached the unit.
			int on = LogCount("00-1A-2B-00-00-01 identify on");
			int off = LogCount("00-1A-2B-00-00-01 identify off");
			Select("00-1A-2B-00-00-01");
			ui.Click(ui.Window, "identifyButton");
			ui.WaitFor(() => LogCount("00-1A-2B-00-00-01 identify on") == on + 1, "the unit identifies");
			ui.Click(ui.Window, "identifyButton");
			ui.WaitFor(() => LogCount("00-1A-2B-00-00-01 identify off") == off + 1, "the unit stops identifying");
		}

		[Fact]
		public void AppliedSettingsReachTheUnitAndItsEntryIsRefreshedAfterTheRestart()
		{
			ListBox list = Ui.Find<ListBox>(ui.Window, "listBox1");
			Select("00-1A-2B-00-00-02");
			ui.Get(() =>
			{
				Ui.Find<ComboBox>(ui.Window, "powerComboBox").SelectedItem = Transmitter.OutputPower.High;
				Ui.Find<NumericUpDown>(ui.Window, "universeUpDown").Value = 300;
				return Ui.Find<TextBox>(ui.Window, "labelTextBox").Text = "Stage centre";
			});
			ui.Click(ui.Window, "applyButton");
			// An edit left unapplied is replaced by what the unit announces after its restart.
			TextBox label = Ui.Find<TextBox>(ui.Window, "labelTextBox");
			ui.Get(() => label.Text = "not applied");
			ui.WaitFor(() => label.Text == "Stage centre", "the unit's new settings are shown", 90);
			Assert.Contains("Stage centre (1.3.0)", ui.Get(() => list.Items.Cast<object>().Select(t => list.GetItemText(t)).ToArray()));
			Assert.Equal(1, LogCount("00-1A-2B-00-00-02 output power 3"));
			Assert.Equal(1, LogCount("00-1A-2B-00-00-02 port settings 0 1 0 300 100"));
			Assert.Equal(1, LogCount("00-1A-2B-00-00-02 restart"));
			// A label longer than the unit's field is cut to its 31 bytes.
			string longLabel = "Stage right, second truss, downstage";
			ui.Get(() => label.Text = longLabel);
			ui.Click(ui.Window, "applyButton");
			// The first apply already logged one restart, so a count of 2 marks the second one.
			ui.WaitFor(() => LogCount("00-1A-2B-00-00-02 restart") == 2, "the unit restarts again");
			// The first 31 characters of the long label are "Stage right, second truss, down".
			Assert.Equal(1, LogCount("00-1A-2B-00-00-02 label " + longLabel.Substring(0, 31)));
			ui.Get(() => label.Text = "not applied");
			ui.WaitFor(() => label.Text != "not applied", "the unit's new settings are shown", 90);
		}

		[Fact]
		public void FtpUpdateStoresEveryImageAndCompletesAfterTheRestart()
		{
			byte[] main = Ui.Image(3000);
			byte[] radio = Ui.Image(1200);
			ui.Upload(updater, d => d.ToString().StartsWith("Stage left"), Ui.Crmx("00000000" + "0021", main, radio));
			WaitForStatus("Update complete.");
			string stored = Path.Combine(Ui.Stubs, "ftp-10.77.0.11");
			Assert.Equal(main, File.ReadAllBytes(Path.Combine(stored, "part0.dli")));
			Assert.Equal(radio, File.ReadAllBytes(Path.Combine(stored, "part1.dli")));
		}

		[Fact]
		public void FtpUpdateIsRefusedInDhcpModeAndWithTheWrongPassword()
		{
			Transmitter tx = Select("00-1A-2B-00-00-02");
			string crmx = Ui.Crmx("00000000" + "0021", Ui.Image(500));
			tx.Dhcp = true;
			ui.Upload(updater, d => d == tx, crmx);
			ui.WaitForMessage("Transmitter is in DHCP mode. Please deactivate DHCP and reconnect.");
			tx.Dhcp = false;
			ui.Upload(updater, d => d == tx, crmx);
			WaitForStatus("Searching for devices...");
			Assert.False(Directory.Exists(Path.Combine(Ui.Stubs, "ftp-10.77.0.12")));
		}

		[Fact]
		public void RawSerialUpdateSendsTheImageWhole()
		{
			// An 8-byte head plus three 140-byte blocks; raw.bin must hold everything after the
			// head.
			byte[] image = Ui.Image(8 + 140 * 3);
			ui.Upload(updater, d => d.ToString() == "Nova TX (2.1.0)", Ui.Crmx("00000000" + "10000101", image));
			WaitForStatus("Update complete.");
			Assert.Equal(image.Skip(8).ToArray(), File.ReadAllBytes(Path.Combine(Ui.Stubs, "raw.bin")));
		}

		[Fact]
		public void SerialUpdateRefusesBrokenImagesAndWrongFirmware()
		{
			string raw = Path.Combine(Ui.Stubs, "raw.bin");
			byte[] before = File.Exists(raw) ? File.ReadAllBytes(raw) : null;
			// 8 + 141 is one byte more than the head plus a whole 140-byte block. The refusal must
			// leave raw.bin as it was, or still absent.
			ui.Upload(updater, d => d.ToString().StartsWith("Nova TX"), Ui.Crmx("00000000" + "10000101", Ui.Image(8 + 141)));
			WaitForStatus("Update failed.");
			ui.WaitForMessage("Failed to upload firmware.");
			Assert.Equal(before, File.Exists(raw) ? File.ReadAllBytes(raw) : null);
			// These digits differ from the 10000101 that the successful raw update uses, and the
			// update is expected to be refused as wrong firmware.
			ui.Upload(updater, d => d.ToString().StartsWith("Nova TX"), Ui.Crmx("00000000" + "00001235", Ui.Image(8 + 140)));
			WaitForStatus("Searching for devices...");
			ui.WaitForMessage("Wrong firmware for selected product.");
		}

		[Fact]
		public void RdmDeviceIsListedAndUpdatedThroughItsBootloader()
		{
			byte[] image = Ui.Image(8 + 140 * 2);
			ui.Upload(updater, d => d.ToString() == "DALI Interface (1.2.3)", Ui.Crmx("00000000" + "00001235", image));
			WaitForStatus("Update complete.");
			// The two 140-byte blocks after the 8-byte head must arrive in rdm.bin, with the head
			// left out.
			Assert.Equal(image.Skip(8).ToArray(), File.ReadAllBytes(Path.Combine(Ui.Stubs, "rdm.bin")));
			// Started at once, the next update waits while the scan lists the RDM device again.
			ui.Upload(updater, d => d.ToString() == "Nova TX (2.1.0)", Ui.Crmx("00000000" + "10000101", Ui.Image(8 + 140)));
			WaitForStatus("Update complete.");
		}
	}
}
