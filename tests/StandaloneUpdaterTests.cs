using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Impostor.Tests
{
	/// <summary>
	/// The update window as "Impostor.exe /update" opens it, against the stand-ins of the harness.
	/// </summary>
	public class StandaloneUpdaterTests : IClassFixture<StandaloneUpdaterTests.Window>
	{
		public class Window : Ui
		{
			public Window() : base(() => new UpdateForm())
			{
			}
		}

		private readonly Ui ui;

		public StandaloneUpdaterTests(Window window)
		{
			ui = window;
		}

		private bool Listed(string entry)
		{
			ComboBox devices = Ui.Find<ComboBox>(ui.Window, "comboBox1");
			return devices.Items.Cast<object>().Any(d => d.ToString() == entry);
		}

		[Fact]
		public void ListsTheTransmittersAndTheRdmDevice()
		{
			ui.WaitFor(() => Listed("Stage left (1.4.2)") && Listed("Stage right (1.3.0)") && Listed("DALI Interface (1.2.3)"), "the transmitters and the RDM device are listed");
		}

		[Fact]
		public void ListsTheRawDeviceAndDropsItWhenItGoesAway()
		{
			ui.WaitFor(() => Listed("Nova TX (2.1.0)"), "the raw device is listed");
			// A refused update hands the list back to the scan.
			ui.Upload(ui.Window, d => d.ToString() == "Nova TX (2.1.0)", Ui.Crmx("00000000" + "00001235", Ui.Image(8 + 140)));
			ui.WaitForMessage("Wrong firmware for selected product.");
			Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Ui.Stubs, "raw.pid")))).Kill();
			ui.WaitFor(() => !Listed("Nova TX (2.1.0)"), "the raw device is dropped");
		}
	}

	/// <summary>
	/// With two addresses on the program's side (harness --two-nics) the main window asks which
	/// network card to use, and binds its sockets to the chosen one.
	/// </summary>
	public class NetworkCardTests
	{
		[Fact]
		public void AsksForTheNetworkCardAndBindsToTheChosenOne()
		{
			using (Ui ui = new Ui(() => new Form1(), "10.77.0.2"))
			{
				Assert.Equal(new[] { "10.77.0.1", "10.77.0.2" }, ui.NicChoices.OrderBy(a => a));
				Process ss = Process.Start(new ProcessStartInfo("ss", "-uln") { RedirectStandardOutput = true, UseShellExecute = false });
				string sockets = ss.StandardOutput.ReadToEnd();
				Assert.Contains("10.77.0.2:37895", sockets);
				Assert.Contains("10.77.0.2:60000", sockets);
			}
		}
	}
}
