/*
 * Shows exceptions passed to IPelreNex.ProcessException in one of four display formats and can
 * append them to a text log file. The DisplayFormat setter switches between an icon-sized control
 * (MsgBox, NoUI) and a visible label or read-only multiline text box, and OnResize holds the icon
 * formats at iconSize. FileName writes a buffered name at run time. It becomes the active
 * m_fileName at once when the control is not wired, and in RunBlock otherwise. An exception from
 * an ITalroRix sender records its source, message and object, then is displayed, logged and
 * signalled through DataReady; ClearError resets that state and also raises DataReady.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.IO;

namespace TalroRix
{
	// This enumeration denotes how error messages will be displayed.
	// Used with the ErrorCatcher component.
	public enum DisplayFormat
	{
		NoUI = 0,
		Label,
		List,
		MsgBox,
	}

	/// <summary>
	/// Modal property-grid editor for FileName: it returns the chosen path, or the incoming value
	/// unchanged if the dialog is cancelled or no editor service is available.
	/// </summary>
	public class FileNameEditor : UITypeEditor 
	{
		IWindowsFormsEditorService edSvc = null;
	
		public override object EditValue(
			ITypeDescriptorContext context, 
			IServiceProvider provider, 
			object value) 
		{
			if(context != null && context.Instance != null && provider != null)
			{
				edSvc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

				if(edSvc != null)
				{
					OpenFileDialog dlg = new OpenFileDialog();
					// Existence checks are off so a log file that does not exist yet can be
					// picked; the append-mode StreamWriter in LogError creates it later.
					dlg.AddExtension = false;
					dlg.CheckFileExists = false;
					dlg.CheckPathExists = false;
					dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";

					if(dlg.ShowDialog()==DialogResult.OK)
					{
						value = dlg.FileName;
					}
					dlg.Dispose();
				}
			}

			return value;
		}

		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) 
		{
			if(context != null && context.Instance != null)
			{
				return UITypeEditorEditStyle.Modal;
			}

			return base.GetEditStyle(context);
		}
	}

	[ToolboxBitmap(typeof(ErrorCatcher))]
	public class ErrorCatcher : UserControl, IPelreNex
	{
		/// <summary>
		/// Width and height in pixels forced in the MsgBox and NoUI formats, both by the
		/// DisplayFormat setter and by OnResize.
		/// </summary>
		private const int iconSize    = 25;
		/// <summary>
		/// Used at run time when FileName is set to an empty or all-whitespace string.
		/// </summary>
		private const string defaultFileName = "errorlog.txt";

		private DisplayFormat m_dispFormat;
		private bool m_logToFile;

		private string m_errorMsg;
		private string m_fileName;
		/// <summary>
		/// Latest run-time FileName value, held until it is copied into m_fileName, the only name
		/// LogError and TestLoggingFile write to.
		/// </summary>
		private string m_bufferedFileName;

		/// <summary>
		/// Entries shown in the list since the last clear; zero makes ShowList replace the text
		/// instead of appending.
		/// </summary>
		private int m_index = 0;
		private string m_controlName;
		
		Image buttonImage = null;
		
		Exception m_exception = null;

		private System.Windows.Forms.Label label1;
		private ReadOnlyTextBox textBox1;
		private System.ComponentModel.Container components = null;

		public ErrorCatcher()
		{
			InitializeComponent();

			// Set through the property, not the field, so the setter sizes the control and hides
			// both children, starting it as a 25x25 icon.
			DisplayFormat = DisplayFormat.MsgBox; 
			m_logToFile = false;
			m_errorMsg = string.Empty;
			m_fileName = string.Empty;
			m_index = 0;

			ResizeRedraw = true;
			textBox1.Visible = false;
			label1.Visible = false;

			// Hack required to get Text Window to look like a List.
			textBox1.ScrollBars = ScrollBars.None;
			textBox1.WordWrap = false;
			textBox1.BorderStyle = BorderStyle.Fixed3D;
			textBox1.Multiline = true;
			textBox1.ScrollBars = ScrollBars.Both;
			textBox1.WordWrap = false;

			// Load Button Image
			Assembly myAssembly = Assembly.GetAssembly(typeof(ErrorCatcher));
			if(myAssembly!=null)
			{
				// If the resource is missing, buttonImage stays null and design-time painting
				// draws only the button frame.
				Stream myStream = myAssembly.GetManifestResourceStream("TalroRix.ErrorCatcher.bmp");
				if(myStream!=null)
				{
					buttonImage = new Bitmap(myStream);
				}
			}

			// Register pins
			AddPin("Enabled", PinType.DataInput, PinGroup.None);
			AddPin("FileName", PinType.DataInput, PinGroup.None);
			AddPin("ClearError", PinType.Trigger, PinGroup.None);
			
			m_strHelpUrl = @"Controls\System\Error_Catcher_control.htm";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.textBox1 = new ReadOnlyTextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.textBox1.Dock = System.Windows.Forms.DockStyle.Right;
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(150, 150);
			this.textBox1.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.Dock = System.Windows.Forms.DockStyle.Right;
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(150, 150);
			this.label1.TabIndex = 1;
			// 
			// ErrorCatcher
			// 
			this.Controls.Add(this.label1);
			this.Controls.Add(this.textBox1);
			this.Name = "ErrorCatcher";
			this.ResumeLayout(false);

		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			if(DesignMode)
			{
				// Only the icon formats are drawn here; in Label and List the visible child
				// control covers the surface.
				if(m_dispFormat == DisplayFormat.NoUI || m_dispFormat == DisplayFormat.MsgBox)
				{
					ControlPaint.DrawButton(g, this.ClientRectangle, ButtonState.Normal);

					if ( buttonImage != null )
					{
						Size iSize = buttonImage.Size;
		
						Rectangle rect = ClientRectangle;
						// Example: a 25x25 control with a 16x16 image gives deltaX = 9,
						// Inflate(-4, -4) by integer division, so the image is stretched into a
						// centred 17x17 rectangle.
						int deltaX = Size.Width-iSize.Width;
						int deltaY = Size.Height-iSize.Height;
						rect.Inflate(-deltaX/2, -deltaY/2);
		
						g.DrawImage(buttonImage, rect);
					}
				}
			}
			else // Runtime Rendering of control.
			{
				if(m_dispFormat == DisplayFormat.NoUI || m_dispFormat == DisplayFormat.MsgBox)
				{
					// At run time the icon formats hide the whole control on its first paint, so
					// errors surface only as a message box or not at all.
					Visible=false;
					base.OnPaint(e);
					return;
				}
			}
		}

		protected override void RunBlock()
		{
			// This is how a FileName set while wired takes effect: the buffered name becomes
			// active only when the block runs.
			if(m_fileName != m_bufferedFileName)
			{
				m_fileName = m_bufferedFileName;
			}
		}

		protected override void GenerateDataEvents()
		{
		}

		protected override void OnResize(EventArgs e)
		{
			// Label and List keep whatever size is given; the icon formats snap back to iconSize
			// on every resize.
			if( DisplayFormat != DisplayFormat.Label &&
				DisplayFormat != DisplayFormat.List )
			{
				if( DisplayFormat == DisplayFormat.MsgBox ||
					DisplayFormat == DisplayFormat.NoUI )
				{
					Width = iconSize;
					Height = iconSize;
				}
			}

			base.OnResize(e);
		}

		protected override void OnCreateControl()
		{
			base.OnCreateControl();
			// Opening the log file once at creation reports an unusable path before any error
			// needs to be logged.
			TestLoggingFile();
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object ClearError
		{
			set
			{
				PropertySet("ClearError");

				// After a clear ErrorMessage reads "NO ERRORS"; it is empty only before the first
				// error or clear.
				m_errorMsg = "NO ERRORS";
				m_controlName = string.Empty;
				m_exception = null;

				m_index = 0;
				textBox1.Text = "";
				textBox1.Refresh();

				label1.Text = "";
				label1.Refresh();

				Refresh();

				RaiseDataReady();
			}
			get
			{
				// The getter always returns false; only assigning a value does anything.
				return false;
			}
		}

		[Category("Appearance")]
		[Description( "Sets the format for error display." )]
		public DisplayFormat DisplayFormat
		{
			set
			{
				m_dispFormat = value;

				if(DesignMode || DesignMode==false)
				{
					if(m_dispFormat == DisplayFormat.MsgBox || m_dispFormat == DisplayFormat.NoUI)
					{
						// Size becomes an icon.
						Size = new System.Drawing.Size(iconSize, iconSize);

						textBox1.Enabled = false;
						textBox1.Visible = false;

						label1.Enabled = false;
						label1.Visible = false;
					}
					else
					{
						// The old size is captured first so each format can enlarge it to its
						// minimum without shrinking a larger layout.
						Size size = Size;

						if(m_dispFormat == DisplayFormat.Label)
						{
							textBox1.Enabled = false;
							textBox1.Visible = false;

							label1.Enabled = true;
							label1.Visible = true;

							// Label format: width at least 150, height always label1.Height.
							if(size.Width<150)
							{
								Size = new System.Drawing.Size(150, label1.Height);
							}
							else
							{
								Size = new System.Drawing.Size(Size.Width, label1.Height);
							}

							label1.Refresh();
						}
						else if(m_dispFormat == DisplayFormat.List)
						{
							label1.Enabled = false;
							label1.Visible = false;

							textBox1.Enabled = true;
							textBox1.Visible = true;

							// List format enforces at least 150x50 per axis; for example 100x80
							// becomes 150x80 and 200x30 becomes 200x50.
							if(size.Width<150 && size.Height<50)
							{
								Size = new Size(150, 50);
							}
							else if(size.Width<150)
							{
								Size = new Size(150, Size.Height);
							}
							else if(size.Height<50)
							{
								Size = new Size(Size.Width, 50);
							}

							textBox1.Refresh();
						}
					}
				}

				Refresh();
			}
			get
			{
				return m_dispFormat;
			}
		}

		[Description( "Logs errors to a file when set true." )]
		public bool LogToFile
		{
			set
			{
				m_logToFile = value;
			}
			get
			{
				return m_logToFile;
			}
		}	
	
		[Browsable(false)]
		public string ErrorSource
		{
			get
			{
				return m_controlName;
			}
		}

		[Browsable(false)]
		public string ErrorMessage
		{
			get
			{			
				return m_errorMsg;
			}
		}

		[Browsable(false)]
		public Exception Exception
		{
			get
			{
				return m_exception;
			}
		}

		[Editor(typeof(FileNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
		[Description( "Name of error logging file." )]
		public string FileName
		{
			set
			{
				if(DesignMode)
				{
					// We want to allow developers to view the file when it is set in the design
					// environment.  However we do not want to set the FileName to the buffered state,
					// so we also set the master file name here on design.
					m_fileName = m_bufferedFileName = value;
					return;
				}
				else
				{
					m_bufferedFileName = value;
					// Whitespace is trimmed, so "  " becomes empty and then falls back to
					// defaultFileName.
					m_bufferedFileName = m_bufferedFileName.Trim();
					if(m_bufferedFileName.Length==0)
					{
						m_bufferedFileName = defaultFileName;
					}
				}

				PropertySet("FileName");
			
				// Unwired controls apply the name immediately; wired ones wait for RunBlock to
				// copy it.
				if(!((ITalroRix)this).GetIsWired())
				{
					m_fileName = m_bufferedFileName;
				}
			}
			get
			{
				return m_fileName;
			}
		}

		/// <summary>
		/// Colours and font are pushed to both children so whichever one the format shows matches
		/// the control.
		/// </summary>
		public override Color BackColor
		{
			set
			{
				base.BackColor = value;
				textBox1.BackColor = value;
				label1.BackColor = value;
			}
			get
			{
				return base.BackColor;
			}
		}

		public override Color ForeColor
		{
			set
			{
				base.ForeColor = value;
				textBox1.ForeColor = value;
				label1.ForeColor = value;
			}
			get
			{
				return base.ForeColor;
			}
		}

		public override Font Font
		{
			set
			{
				base.Font = value;
				textBox1.Font = value;
				label1.Font = value;
			}
			get
			{
				return base.Font;
			}
		}		

		protected void ShowLabel()
		{
			label1.Text = BuildMessage(m_controlName, m_errorMsg);
		}

		protected void ShowList()
		{
			string msg = BuildMessage(m_controlName, m_errorMsg);

			// The first entry after construction or a clear replaces any old text; later entries
			// are appended on new lines.
			if( m_index == 0)
			{
				textBox1.Text = msg;
			}
			else
			{
				string composite = textBox1.Text;
				composite += "\r\n";
				composite += msg;
				textBox1.Text = composite;
				// Keeps the newest entry in view: setting Text puts the caret at the start, so it
				// goes to the end first.
				textBox1.SelectionStart = composite.Length;
				textBox1.ScrollToCaret();
			}
			m_index++;
		}

		protected void ShowMsgBox()
		{
			string compositeMsg = "Exception: " + m_errorMsg;
			compositeMsg += Environment.NewLine;
			compositeMsg += Environment.NewLine;
			compositeMsg += "Continue?";

			// The source name "Form.Control" is the caption; choosing No calls Diagram.Exit, Yes
			// just returns.
			if(MessageBox.Show(compositeMsg, m_controlName, MessageBoxButtons.YesNo, MessageBoxIcon.Error)==DialogResult.No)
			{
				Diagram.Exit();
			}
		}

		protected void LogError()
		{
			// Nothing is ever written in design mode, even though ProcessException already checks
			// m_logToFile.
			if(!DesignMode && m_logToFile)
			{
				if( m_fileName != null && m_fileName.Trim().Length > 0)
				{
					StreamWriter sw = null;

					try	
					{
						// Append mode adds one line per error and creates the file if it does not
						// exist.
						sw = new StreamWriter(m_fileName, true);

						DateTime dt = DateTime.Now;
						string t = dt.ToString();

						// Example line: "Exception: Form1.Button1: <local time>, message text",
						// with the time in the current culture's default format.
						string msg = BuildMessage(m_controlName, t, m_errorMsg);
						sw.WriteLine(msg);

						sw.Close();
						sw = null;
					}
					catch(Exception e)
					{
						// The failing exception's Source is the dialog caption; answering No calls
						// Diagram.Exit.
						string compositeMsg = e.Message + " Errors will not be logged to file.";
						compositeMsg += Environment.NewLine;
						compositeMsg += Environment.NewLine;
						compositeMsg += "Continue?";

						if(MessageBox.Show(compositeMsg, e.Source, MessageBoxButtons.YesNo, MessageBoxIcon.Error)==DialogResult.No)
						{
							Diagram.Exit();
						}
						else
						{
							try
							{
								sw.Close();
							}
							catch(Exception) {}

							sw = null;
						}
					}
				}
			}
		}

		protected void TestLoggingFile()
		{
			if(!DesignMode && m_logToFile)
			{
				if( m_fileName != null && m_fileName.Trim().Length > 0)
				{
					StreamWriter sw = null;

					try	
					{
						sw = new StreamWriter(m_fileName, true);
						// Opened and closed at once to prove the file can be written, without
						// adding any text.
						sw.Close();
					}
					catch(Exception e)
					{
						string compositeMsg = e.Message + " Errors will not be logged to file.";
						compositeMsg += Environment.NewLine;
						compositeMsg += Environment.NewLine;
						compositeMsg += "Continue?";

						if(MessageBox.Show(compositeMsg, e.Source, MessageBoxButtons.YesNo, MessageBoxIcon.Error)==DialogResult.No)
						{
							Diagram.Exit();
						}
						else
						{
							sw = null;
						}
					}
				}
			}
		}

		protected string BuildMessage(string controlName, string dateTime, string msg)
		{
			// Example: ("Form1.Button1", "t", "Oops") gives "Exception: Form1.Button1: t, Oops".
			string composite = string.Format("Exception: {0}: {1}, {2}", controlName, dateTime, msg);
			return composite;
		}

		protected string BuildMessage(string controlName, string msg)
		{
			string composite = string.Format("Exception: {0}: {1}", controlName, msg);
			return composite;
		}

		#region IPelreNex Members
		/// <summary>
		/// Status codes are accepted but ignored; only exceptions are shown or logged.
		/// </summary>
		void IPelreNex.ProcessErrorCode(string strControlName, int nStatusCode, string strMessage)
		{
		}
				
		void IPelreNex.ProcessException(object sender, Exception e)
		{
			// Exceptions from senders that are not ITalroRix are ignored: nothing is shown, logged
			// or signalled.
			if(sender is ITalroRix == true)
			{
				ITalroRix controlSender = sender as ITalroRix;
				// Source is stored as "FormName.ControlName" and shown by ErrorSource and in every
				// message format.
				m_controlName =	controlSender.FormName + "." + controlSender.ControlName;
				m_errorMsg = e.Message;
				m_exception = e;

				// NoUI has no case, so nothing is displayed, but logging and DataReady still
				// happen.
				switch(m_dispFormat)
				{
					case DisplayFormat.Label:
						ShowLabel();
						break;
					case DisplayFormat.List:
						ShowList();
						break;
					case DisplayFormat.MsgBox:
						ShowMsgBox();
						break;
				}

				if(m_logToFile)
				{
					LogError();
				}

				RaiseDataReady();
			}		
		}		
		#endregion

		/// <summary>
		/// Raised after each exception from an ITalroRix sender and after each ClearError, so
		/// readers can pick up ErrorSource, ErrorMessage and Exception.
		/// </summary>
		public event EventHandler DataReady;
		public void RaiseDataReady()
		{
			RaiseEvent(DataReady, 1);
		}
	}
}
