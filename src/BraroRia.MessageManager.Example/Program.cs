/*
 * A small WinForms window whose two buttons both throw an ApplicationException wrapping an
 * InvalidOperationException. The "Caught" path catches it and hands it to Manager.ShowException,
 * while the "Unhandled" path lets it escape to the Application.ThreadException handler that Main
 * registers.
 */
using System;
using System.Windows.Forms;

namespace BraroRia.MessageManager.Example
{
	public class Program : System.Windows.Forms.Form
	{
		private string message;

		public Program(string message)
		{
			this.message = message;
			this.Text = "BraroRia.MessageManager example";
			this.AddButton("&Caught", new System.EventHandler(this.btnCaught_Click));
			this.AddButton("&Unhandled", new System.EventHandler(this.btnUnhandled_Click));
		}

		private void AddButton(string text, System.EventHandler click)
		{
			System.Windows.Forms.Button button = new System.Windows.Forms.Button();
			button.Dock = System.Windows.Forms.DockStyle.Top;
			button.Text = text;
			button.Click += click;
			this.Controls.Add(button);
		}

		private void Fail()
		{
			throw new System.ApplicationException(this.message, new System.InvalidOperationException("Inner exception of the example"));
		}

		private void btnUnhandled_Click(object sender, System.EventArgs e)
		{
			this.Fail();
		}

		private void btnCaught_Click(object sender, System.EventArgs e)
		{
			try
			{
				this.Fail();
			}
			catch (Exception ex)
			{
				Manager.ShowException(ex);
			}
		}

		[STAThread]
		public static void Main(string[] args)
		{
			// This is attached before Application.Run, so exceptions escaping a click handler on
			// the UI thread go to this handler instead of the default WinForms error dialog.
			Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(new Manager().OnThreadException);
			// The first command-line argument, if there is one, becomes the exception message.
			Application.Run(new Program(args.Length > 0 ? args[0] : "Something went wrong"));
		}
	}
}
