// Does the host's part and no more: a form holding a block and an ErrorCatcher, and each error
// given on the command line reported from the block once the form is shown.
// Usage: Example.exe [Label|List|MsgBox|NoUI] [message ...]
using System;
using System.Windows.Forms;

namespace TalroRix
{
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Form form = new Form();
			form.Name = "Form1";

			UserControl block = new UserControl();
			block.Name = "block1";

			ErrorCatcher catcher = new ErrorCatcher();
			catcher.Name = "errorCatcher1";
			catcher.Top = block.Bottom;
			catcher.LogToFile = true;
			catcher.FileName = "errorlog.txt";
			catcher.DisplayFormat = args.Length > 0 ? (DisplayFormat)Enum.Parse(typeof(DisplayFormat), args[0]) : DisplayFormat.List;
			// Two lines high, as a label's message wraps at its width.
			catcher.Height = 50;

			form.Controls.Add(block);
			form.Controls.Add(catcher);
			form.Shown += delegate
			{
				for(int i = 1; i < args.Length; i++)
				{
					Diagram.ReportException(block, new Exception(args[i]));
				}
			};

			Application.Run(form);
		}
	}
}
