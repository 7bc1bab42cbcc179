using System;
using System.Windows.Forms;

namespace Impostor
{
	static class Program
	{
		/// <summary>
		/// "/update" starts the firmware updater on its own; anything else opens the main window.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			if (args.Length > 0 && args[0] == "/update")
			{
				Application.Run(new UpdateForm());
			}
			else
			{
				Application.Run(new Form1());
			}
		}
	}
}
