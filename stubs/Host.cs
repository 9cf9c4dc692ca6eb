// Stand-in for the TalroRix diagram environment, the host that loads blocks such as ErrorCatcher.
// The real environment cannot be had; this plain replacement holds only the members that the
// library calls, and the host's side that runs them: wiring a pin, running a block and handing an
// exception to the error handlers of a form. It has no scheduler, designer or persistence.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TalroRix
{
	public enum PinType
	{
		DataInput,
		Trigger,
	}

	public enum PinGroup
	{
		None,
	}

	public interface ITalroRix
	{
		string FormName { get; }
		string ControlName { get; }
		bool GetIsWired();
	}

	public interface IPelreNex
	{
		void ProcessErrorCode(string strControlName, int nStatusCode, string strMessage);
		void ProcessException(object sender, Exception e);
	}

	// A block of the diagram.
	public class UserControl : System.Windows.Forms.UserControl, ITalroRix
	{
		protected string m_strHelpUrl;

		private List<string> m_pins = new List<string>();
		private bool m_isWired = false;

		protected void AddPin(string name, PinType type, PinGroup group)
		{
			m_pins.Add(name);
		}

		// Tells the host that a pin's value was set.
		protected void PropertySet(string name)
		{
			CheckPin(name);
		}

		protected virtual void RunBlock()
		{
		}

		protected virtual void GenerateDataEvents()
		{
		}

		protected void RaiseEvent(EventHandler handler, int nEvent)
		{
			if(handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		// The host's side: a wire is drawn to a pin of this block.
		public void Wire(string pin)
		{
			CheckPin(pin);
			m_isWired = true;
		}

		// The host's side: the block's turn in a run of the diagram.
		public void Run()
		{
			RunBlock();
			GenerateDataEvents();
		}

		private void CheckPin(string name)
		{
			if(!m_pins.Contains(name))
			{
				throw new ArgumentException("No pin named " + name + ".", "name");
			}
		}

		#region ITalroRix Members
		string ITalroRix.FormName
		{
			get
			{
				Form form = FindForm();
				return form == null ? string.Empty : form.Name;
			}
		}

		string ITalroRix.ControlName
		{
			get
			{
				return Name;
			}
		}

		bool ITalroRix.GetIsWired()
		{
			return m_isWired;
		}
		#endregion
	}

	public class Diagram
	{
		// Stops the diagram.
		public static void Exit()
		{
			Application.Exit();
		}

		// The host's error path: every enabled error handler on the sender's form is handed the exception.
		public static void ReportException(object sender, Exception e)
		{
			Control control = sender as Control;
			Form form = control == null ? null : control.FindForm();
			if(form == null)
			{
				return;
			}

			// A copy: a handler that stops the diagram closes the form under the loop.
			Control[] controls = new Control[form.Controls.Count];
			form.Controls.CopyTo(controls, 0);
			foreach(Control handler in controls)
			{
				if(handler.Enabled && handler is IPelreNex)
				{
					((IPelreNex)handler).ProcessException(sender, e);
				}
			}
		}
	}
}
