/*
 * Tests ErrorCatcher through the host's error path: each test builds a form holding a block and a
 * catcher, reports exceptions from the block with Diagram.ReportException, then checks the
 * catcher's label or list, its error properties, its DataReady count and its log file. A message
 * box blocks the test until it is closed, so Answer arms a timer before the report that raises the
 * box. Tests that stop the diagram leave a quit message that Dispose takes up. Tests run one at a
 * time because they share the application's open forms and message queue.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalroRix.Tests
{
	// Each test puts a block and an ErrorCatcher on a form, as the host does, and reports errors
	// from the block through the host's error path.
	public class ErrorCatcherTests : IDisposable
	{
		/// <summary>
		/// The Win32 key-down message, sent straight to the list's PreProcessMessage to test key
		/// handling.
		/// </summary>
		private const int wmKeyDown = 0x100;

		private Form m_form = new Form();
		private UserControl m_block = new UserControl();
		private ErrorCatcher m_catcher = new ErrorCatcher();
		/// <summary>
		/// Counts DataReady raises: one per handled error, and one per ClearError.
		/// </summary>
		private int m_dataReady = 0;
		/// <summary>
		/// A fresh random folder for each test's log files, so no log is left over from an earlier
		/// test; Dispose deletes it with its contents.
		/// </summary>
		private string m_folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private string m_boxText;
		private string m_boxTitle;
		private int m_boxes = 0;

		public ErrorCatcherTests()
		{
			m_form.Name = "Form1";
			m_block.Name = "block1";
			m_form.Controls.Add(m_block);
			m_form.Controls.Add(m_catcher);
			m_catcher.DataReady += delegate { m_dataReady++; };
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			m_form.Dispose();
			// Takes up the quit message that a stopped diagram leaves, which would close the next
			// message box at once.
			Application.DoEvents();
			Directory.Delete(m_folder, true);
		}

		private Label CatcherLabel
		{
			// Single() fails the test if the catcher holds no label or more than one.
			get { return m_catcher.Controls.OfType<Label>().Single(); }
		}

		private TextBox CatcherList
		{
			get { return m_catcher.Controls.OfType<TextBox>().Single(); }
		}

		private void Report(string message)
		{
			Diagram.ReportException(m_block, new Exception(message));
		}

		private string LogTo(string name)
		{
			// Turns logging on and points the file into the test folder; the name read back is
			// returned, so the caller reads the file the catcher uses.
			m_catcher.LogToFile = true;
			m_catcher.FileName = Path.Combine(m_folder, name);
			return m_catcher.FileName;
		}

		// Answers the next message box with the given button and keeps its text and title.
		private void Answer(DialogResult result)
		{
			// The timer ticks on the UI thread inside the message box's own message loop, every 50
			// ms, until it finds an open form that has the private field read below. It treats
			// that form as the box, keeps its text and title, and closes it with the given result.
			// The timer is then disposed, so each call answers one box.
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				foreach(Form box in Application.OpenForms.Cast<Form>().ToArray())
				{
					FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if(text != null)
					{
						timer.Dispose();
						m_boxes++;
						m_boxText = (string)text.GetValue(box);
						m_boxTitle = box.Text;
						box.DialogResult = result;
					}
				}
			};
			timer.Start();
		}

		[Fact]
		public void LabelShowsTheCaughtError()
		{
			m_catcher.DisplayFormat = DisplayFormat.Label;
			Exception error = new Exception("Bad input");

			Diagram.ReportException(m_block, error);

			// The shown line is the exception type, then form and block name joined by a dot, then
			// the message.
			Assert.Equal("Exception: Form1.block1: Bad input", CatcherLabel.Text);
			Assert.Equal("Form1.block1", m_catcher.ErrorSource);
			Assert.Equal("Bad input", m_catcher.ErrorMessage);
			Assert.Same(error, m_catcher.Exception);
			Assert.Equal(1, m_dataReady);
		}

		[Fact]
		public void ListAppendsEachErrorAndKeepsTheNewestInView()
		{
			m_catcher.DisplayFormat = DisplayFormat.List;

			for(int i = 1; i <= 8; i++)
			{
				Report("error " + i);
			}

			// Eight lines with no empty last line show that no newline follows the newest entry.
			string[] lines = CatcherList.Text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
			Assert.Equal(8, lines.Length);
			Assert.Equal("Exception: Form1.block1: error 1", lines[0]);
			Assert.Equal("Exception: Form1.block1: error 8", lines[7]);
			// A caret at the end of the text keeps the newest error in view.
			Assert.Equal(CatcherList.Text.Length, CatcherList.SelectionStart);
		}

		[Fact]
		public void MsgBoxAsksToContinueAndNoStopsTheDiagram()
		{
			m_form.Show();

			Answer(DialogResult.Yes);
			Report("Bad input");
			Assert.Equal("Exception: Bad input" + Environment.NewLine + Environment.NewLine + "Continue?", m_boxText);
			Assert.Equal("Form1.block1", m_boxTitle);
			// Yes leaves the diagram running; No then stops it, which closes and disposes the
			// form.
			Assert.False(m_form.IsDisposed);

			Answer(DialogResult.No);
			Report("Sensor offline");
			Assert.Equal(2, m_boxes);
			Assert.True(m_form.IsDisposed);
		}

		[Fact]
		public void NoUIShowsNothingButLogsAndRaisesDataReady()
		{
			m_catcher.DisplayFormat = DisplayFormat.NoUI;
			string log = LogTo("log.txt");

			Report("Bad input");

			// Concatenating the two texts checks that both the label and the list are empty.
			Assert.Equal("", CatcherLabel.Text + CatcherList.Text);
			Assert.Single(File.ReadAllLines(log));
			Assert.Equal(1, m_dataReady);
		}

		[Fact]
		public void SenderThatIsNotABlockIsIgnored()
		{
			m_catcher.DisplayFormat = DisplayFormat.Label;
			string log = LogTo("log.txt");
			Button button = new Button();
			m_form.Controls.Add(button);

			Diagram.ReportException(button, new Exception("Bad input"));

			Assert.Equal("", m_catcher.ErrorMessage + CatcherLabel.Text);
			Assert.Null(m_catcher.Exception);
			// A Button is not a diagram block, so the catcher neither records nor logs its error.
			Assert.False(File.Exists(log));
			Assert.Equal(0, m_dataReady);
		}

		[Fact]
		public void LogAppendsEachErrorWithDateAndTimeOnlyWhenLogToFileIsOn()
		{
			m_catcher.DisplayFormat = DisplayFormat.NoUI;
			string log = LogTo("log.txt");
			m_catcher.LogToFile = false;
			Report("Not logged");
			Assert.False(File.Exists(log));

			m_catcher.LogToFile = true;
			Report("Bad input");
			Report("Sensor offline");

			string[] lines = File.ReadAllLines(log);
			Assert.Equal(2, lines.Length);
			Assert.StartsWith("Exception: Form1.block1: ", lines[0]);
			Assert.EndsWith(", Bad input", lines[0]);
			// Cuts out the date and time between the 25-character prefix "Exception: Form1.block1:
			// " and the 11-character suffix ", Bad input".
			string time = lines[0].Substring(25, lines[0].Length - 25 - 11);
			Assert.InRange(DateTime.Parse(time), DateTime.Now.AddMinutes(-1), DateTime.Now);
			Assert.EndsWith(", Sensor offline", lines[1]);

			// A blank name falls back to "errorlog.txt".
			m_catcher.FileName = " ";
			Assert.Equal("errorlog.txt", m_catcher.FileName);
		}

		[Fact]
		public void UnopenableLogFileAsksAtCreationAndAtEachError()
		{
			m_catcher.DisplayFormat = DisplayFormat.NoUI;
			// The "missing" folder is never created, so the log file cannot be opened.
			LogTo(Path.Combine("missing", "log.txt"));

			Answer(DialogResult.Yes);
			// Showing the form raises the first box, which Yes answers; the second box comes with
			// the next error, and No stops the diagram.
			m_form.Show();
			Assert.Equal(1, m_boxes);
			Assert.EndsWith(" Errors will not be logged to file." + Environment.NewLine + Environment.NewLine + "Continue?", m_boxText);
			Assert.False(m_form.IsDisposed);

			Answer(DialogResult.No);
			Report("Bad input");
			Assert.Equal(2, m_boxes);
			Assert.True(m_form.IsDisposed);
		}

		[Fact]
		public void ClearErrorResetsTheCatcherAndTheList()
		{
			m_catcher.DisplayFormat = DisplayFormat.List;
			Report("Bad input");
			Report("Sensor offline");

			m_catcher.ClearError = true;

			Assert.Equal("NO ERRORS", m_catcher.ErrorMessage);
			Assert.Equal("", m_catcher.ErrorSource + CatcherList.Text);
			Assert.Null(m_catcher.Exception);
			// Two reports and the clear each raise DataReady once.
			Assert.Equal(3, m_dataReady);
			Assert.Equal(false, m_catcher.ClearError);

			Report("Next");
			// The list starts over after the clear, with only the new error.
			Assert.Equal("Exception: Form1.block1: Next", CatcherList.Text);
		}

		[Fact]
		public void FileNamePinAppliesAtOnceUnwiredAndAtTheNextRunWired()
		{
			m_catcher.FileName = "first.txt";
			Assert.Equal("first.txt", m_catcher.FileName);

			// Once the pin is wired, a new value is held back until the block's run and only then
			// applied.
			m_catcher.Wire("FileName");
			m_catcher.FileName = "second.txt";
			Assert.Equal("first.txt", m_catcher.FileName);

			m_catcher.Run();
			Assert.Equal("second.txt", m_catcher.FileName);
		}

		[Fact]
		public void DisabledCatcherIsHandedNoError()
		{
			m_catcher.Enabled = false;

			Report("Bad input");

			Assert.Equal("", m_catcher.ErrorMessage);
			Assert.Equal(0, m_dataReady);
		}

		[Fact]
		public void DisplayFormatSizesTheCatcherAndShowsOnlyItsView()
		{
			m_catcher.Size = new Size(200, 200);
			// Before any display format takes effect, the catcher keeps a 25 by 25 size whatever
			// size is asked for.
			Assert.Equal(new Size(25, 25), m_catcher.Size);

			m_catcher.DisplayFormat = DisplayFormat.Label;
			m_form.Show();
			Assert.Equal(new Size(150, CatcherLabel.Height), m_catcher.Size);
			Assert.True(CatcherLabel.Visible && !CatcherList.Visible);

			m_catcher.DisplayFormat = DisplayFormat.List;
			Assert.Equal(new Size(150, 50), m_catcher.Size);
			Assert.True(CatcherList.Visible && !CatcherLabel.Visible);

			m_catcher.DisplayFormat = DisplayFormat.MsgBox;
			// With MsgBox the catcher shows no view of its own, and after a repaint it is hidden.
			m_catcher.Refresh();
			Assert.False(m_catcher.Visible);
		}

		[Fact]
		public void DesignViewKeepsTheFileNameAndDrawsTheIcon()
		{
			DesignSurface surface = new DesignSurface();
			IDesignerHost host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
			// A component created by a designer host is in design mode, where an empty FileName is
			// kept rather than replaced by the default.
			ErrorCatcher catcher = (ErrorCatcher)host.CreateComponent(typeof(ErrorCatcher));

			catcher.FileName = "";
			Assert.Equal("", catcher.FileName);

			Bitmap bitmap = new Bitmap(25, 25);
			catcher.DrawToBitmap(bitmap, new Rectangle(0, 0, 25, 25));
			// The button's dark edge, around the placeholder bitmap.
			Assert.Equal(SystemColors.ControlDarkDark.ToArgb(), bitmap.GetPixel(24, 24).ToArgb());
			Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(12, 12).ToArgb());

			PropertyDescriptor fileName = TypeDescriptor.GetProperties(catcher)["FileName"];
			UITypeEditor editor = (UITypeEditor)fileName.GetEditor(typeof(UITypeEditor));
			PropertyGrid grid = new PropertyGrid();
			grid.SelectedObject = catcher;
			ITypeDescriptorContext context = (ITypeDescriptorContext)grid.SelectedGridItem;
			// The editor offers a modal dialog only when it has a property context.
			Assert.Equal(UITypeEditorEditStyle.Modal, editor.GetEditStyle(context));
			Assert.Equal(UITypeEditorEditStyle.None, editor.GetEditStyle(null));
			// Given the design surface as service provider, the editor hands back the value it
			// received.
			Assert.Equal("log.txt", editor.EditValue(context, surface, "log.txt"));
		}

		[Fact]
		public void ListSwallowsEveryKeyButTab()
		{
			// Reading Handle creates the list's window, so the messages have a target.
			Message letter = Message.Create(CatcherList.Handle, wmKeyDown, (IntPtr)Keys.A, IntPtr.Zero);
			Message tab = Message.Create(CatcherList.Handle, wmKeyDown, (IntPtr)Keys.Tab, IntPtr.Zero);

			// PreProcessMessage returns true for a key the list swallows; Tab returns false, so it
			// still moves the focus.
			Assert.True(CatcherList.PreProcessMessage(ref letter));
			Assert.False(CatcherList.PreProcessMessage(ref tab));
		}

		[Fact]
		public void AppearanceReachesTheLabelAndTheList()
		{
			Font font = new Font(FontFamily.GenericSansSerif, 14);

			m_catcher.BackColor = Color.Red;
			m_catcher.ForeColor = Color.Blue;
			m_catcher.Font = font;

			// Colors and font set on the catcher must reach both views, and the font must be the
			// same object.
			foreach(Control view in new Control[] { CatcherLabel, CatcherList })
			{
				Assert.Equal(Color.Red, view.BackColor);
				Assert.Equal(Color.Blue, view.ForeColor);
				Assert.Same(font, view.Font);
			}
		}
	}
}
