/*
 * Drives a WinForms window from test code. The constructor first starts a background poller that
 * answers dialogs, then runs the window on an STA thread of its own and blocks until the window is
 * shown. Test threads act on the window through Invoke and BeginInvoke, and WaitFor polls a
 * condition on the UI thread until a deadline. Upload sets FilePath before clicking, so the poller
 * can then type that path into the file dialog. Message box texts are collected under a lock on
 * Messages, which WaitForMessage polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Impostor.Tests
{
	/// <summary>
	/// Runs a window on a UI thread of its own, as the program's Application.Run does, and answers
	/// the dialogs it opens as a user would: a file dialog gets FilePath (Cancel when null), a
	/// network card dialog gets Nic (Cancel when null), and message boxes are closed, their texts
	/// kept in Messages.
	/// </summary>
	public class Ui : IDisposable
	{
		public static readonly string Stubs = Environment.GetEnvironmentVariable("IMPOSTOR_STUBS");

		public Form Window;

		public volatile string FilePath;

		public readonly string Nic;

		public string[] NicChoices;

		public readonly List<string> Messages = new List<string>();

		private readonly HashSet<Form> answered = new HashSet<Form>();

		private volatile bool running = true;

		public Ui(Func<Form> create, string nic = null)
		{
			Nic = nic;
			// The poller is started before the window, so a dialog the window opens while starting
			// up is already watched for.
			new Thread(AnswerDialogs) { IsBackground = true }.Start();
			ManualResetEvent shown = new ManualResetEvent(false);
			Thread thread = new Thread(() =>
			{
				Window = create();
				Window.Shown += delegate { shown.Set(); };
				Application.Run(Window);
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			// The test fails if the Shown event has not fired within 60 seconds.
			Assert.True(shown.WaitOne(60000), "the window did not open");
		}

		public T Get<T>(Func<T> read)
		{
			return (T)Window.Invoke(read);
		}

		public static T Find<T>(Control form, string name) where T : Control
		{
			// Searches nested controls too; throws if no control has the name or if it is not a T.
			return (T)form.Controls.Find(name, true)[0];
		}

		public void Click(Form form, string button)
		{
			// BeginInvoke does not wait, so a modal dialog opened by the click leaves the test
			// thread free while the poller answers it.
			form.BeginInvoke((Action)(() => Find<Button>(form, button).PerformClick()));
		}

		public void WaitFor(Func<bool> condition, string what, int seconds = 60)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			// The condition runs on the UI thread; with the default 60 seconds and 200 ms pauses
			// that is about 300 checks.
			while (!Get(condition))
			{
				Assert.True(DateTime.Now < end, "timed out waiting until " + what);
				Thread.Sleep(200);
			}
		}

		/// <summary>
		/// Chooses the first update window entry that fits, as soon as it is listed, and starts an
		/// upload of file through the Select Firmware button.
		/// </summary>
		public void Upload(Form updater, Func<object, bool> device, string file)
		{
			ComboBox devices = Find<ComboBox>(updater, "comboBox1");
			WaitFor(() => devices.Items.Cast<object>().Any(device), "the device is listed");
			Get(() =>
			{
				devices.SelectedItem = devices.Items.Cast<object>().First(device);
				// The assignment's value is the result, so the lambda fits Get's Func<T>.
				return Find<Label>(updater, "statusLabel").Text = "";
			});
			FilePath = file;
			Click(updater, "button1");
		}

		public void WaitForMessage(string text)
		{
			WaitFor(() => { lock (Messages) { return Messages.Contains(text); } }, "a message says " + text);
		}

		public static string Crmx(string password, params byte[][] entries)
		{
			// GetTempFileName creates an empty file, and the ".crmx" suffix names a second,
			// separate file.
			string path = System.IO.Path.GetTempFileName() + ".crmx";
			using (ZipFile zip = new ZipFile())
			{
				zip.Password = password;
				for (int i = 0; i < entries.Length; i++)
				{
					zip.AddEntry("part" + i + ".dli", entries[i]);
				}
				zip.Save(path);
			}
			return path;
		}

		public static byte[] Image(int length)
		{
			byte[] image = new byte[length];
			// Seeded with the length, so equal lengths give equal bytes.
			new Random(length).NextBytes(image);
			return image;
		}

		private static object Field(object owner, string name)
		{
			for (Type type = owner.GetType(); type != null; type = type.BaseType)
			{
				FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
				if (field != null)
				{
					return field.GetValue(owner);
				}
			}
			return null;
		}

		private void AnswerDialogs()
		{
			while (running)
			{
				Thread.Sleep(300);
				Form[] forms;
				// A file dialog shows the same form each time, so one is answered again once hidden.
				answered.RemoveWhere(f => !f.Visible);
				try
				{
					// OpenForms can change while the UI thread opens or closes forms; that round
					// is skipped and retried.
					forms = Application.OpenForms.Cast<Form>().Where(f => f.Visible && !answered.Contains(f)).ToArray();
				}
				catch (InvalidOperationException)
				{
					continue;
				}
				foreach (Form form in forms)
				{
					Form dialog = form;
					// These dialogs are recognised by type name and read through their non-public
					// fields with Field.
					if (dialog.GetType().Name == "MessageBoxForm")
					{
						lock (Messages)
						{
							Messages.Add((string)Field(dialog, "msgbox_text"));
						}
						dialog.BeginInvoke((Action)dialog.Close);
					}
					else if (dialog.GetType().Name == "DialogForm")
					{
						object owner = Field(dialog, "owner");
						// The path is read now, so the dialog gets the value FilePath had when it
						// was found.
						string path = FilePath;
						dialog.BeginInvoke((Action)(() =>
						{
							((ComboBox)Field(owner, "fileNameComboBox")).Text = path;
							((Button)Field(owner, path == null ? "cancelButton" : "openSaveButton")).PerformClick();
						}));
					}
					else if (dialog is SelectNICDialog)
					{
						ListBox list = Find<ListBox>(dialog, "listBox1");
						dialog.BeginInvoke((Action)(() =>
						{
							NicChoices = list.Items.Cast<object>().Select(a => a.ToString()).ToArray();
							// If no entry matches Nic, nothing is selected, but OK is still
							// pressed.
							list.SelectedItem = list.Items.Cast<object>().FirstOrDefault(a => a.ToString() == Nic);
							Find<Button>(dialog, Nic == null ? "cancelButton" : "okButton").PerformClick();
						}));
					}
					else
					{
						// Other forms, such as the main window, are never marked answered and are
						// looked at again each round.
						continue;
					}
					// Marks the dialog so it is not answered twice while it is still visible.
					answered.Add(dialog);
				}
			}
		}

		public void Dispose()
		{
			running = false;
			// Closing every form on the window's thread ends its Application.Run.
			Window.Invoke((Action)(() =>
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
				{
					form.Close();
				}
			}));
		}
	}
}
