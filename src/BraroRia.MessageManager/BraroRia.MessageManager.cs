/*
 * Opens a modal DisplayException dialog for an exception, taken either from thread exception event
 * arguments by an instance handler or passed directly to a static method.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace BraroRia.MessageManager
{
	public class Manager
	{
		public Manager()
		{}

		public void OnThreadException(object sender, ThreadExceptionEventArgs t)			
		{
			DisplayException	displayException = new DisplayException(t.Exception);
			displayException.ShowDialog();
		}

		public static void ShowException(Exception ex)			
		{
			DisplayException	displayException = new DisplayException(ex);
			displayException.ShowDialog();
		}
	}
}
