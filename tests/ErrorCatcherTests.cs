using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalroRix.Tests
{
	// Each test puts a block and an ErrorCatcher on a form, as the host does, and reports errors
	// from the block through the host's error path.
	public class ErrorCatcherTests : IDisposable
	{
		private Form m_form = new Form();
		private UserControl m_block = new UserControl();
		private ErrorCatcher m_catcher = new ErrorCatcher();
		private int m_dataReady = 0;

		public ErrorCatcherTests()
		{
			m_form.Name = "Form1";
			m_block.Name = "block1";
			m_form.Controls.Add(m_block);
			m_form.Controls.Add(m_catcher);
			m_catcher.DataReady += delegate { m_dataReady++; };
		}

		public void Dispose()
		{
			m_form.Dispose();
		}

		private Label CatcherLabel
		{
			get { return m_catcher.Controls.OfType<Label>().Single(); }
		}

		[Fact]
		public void LabelShowsTheCaughtError()
		{
			m_catcher.DisplayFormat = DisplayFormat.Label;
			Exception error = new Exception("Bad input");

			Diagram.ReportException(m_block, error);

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
			TextBox list = m_catcher.Controls.OfType<TextBox>().Single();

			for(int i = 1; i <= 8; i++)
			{
				Diagram.ReportException(m_block, new Exception("error " + i));
			}

			string[] lines = list.Text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
			Assert.Equal(8, lines.Length);
			Assert.Equal("Exception: Form1.block1: error 1", lines[0]);
			Assert.Equal("Exception: Form1.block1: error 8", lines[7]);
			Assert.Equal(list.Text.Length, list.SelectionStart);
		}
	}
}
