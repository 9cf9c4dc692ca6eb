using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;

namespace TalroRix
{
	internal class ReadOnlyTextBox : TextBox
	{
		private const int wmKeyDown = 0x100;
		private const int tabKey = (int)Keys.Tab;

		// Disable all keystrokes, except for the TAB key.
		override public bool PreProcessMessage(ref System.Windows.Forms.Message msg)
		{
			// 0x100 is WM_KEYDOWN; returning true marks the message handled so it never reaches
			// the box, keeping the text read-only while TAB still moves focus.
			if (msg.Msg == wmKeyDown)
			{
				// Only allow TAB key; disable all other key stroke events
				if (((int)msg.WParam) != tabKey)
					return true;
			}

			return base.PreProcessMessage(ref msg);
		}

		// Prevent contextmenu from being displayed on right-click
		override protected void WndProc(ref System.Windows.Forms.Message msg) 
		{
			// Swallowing WM_CONTEXTMENU stops the right-click menu, so cut and paste are not
			// offered.
			if (msg.Msg != 123)  // WM_CONTEXTMENU 
				base.WndProc(ref msg);
		}
	}
}
