/*
 * UI tests drive the exception dialog by starting it modally and acting on it from a timer that
 * runs inside its message loop. They check the red message, the OK button, and the details pane,
 * including its height, stack trace and SQL Server errors. They also check the route through the
 * thread exception handler and the mail sent to a local SMTP server. Parallel runs are disabled
 * because every test uses the shared Application.OpenForms and modal loops.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroRia.MessageManager.Tests
{
	public class DisplayExceptionTests
	{
		// Calls show, which opens a modal form, and hands that form to act once it is on screen.
		internal static void WhenOpen(Func<Form, bool> which, Action<Form> act, Action show)
		{
			Exception failure = null;
			bool acted = false;
			// A WinForms timer ticks on the UI thread inside the modal loop that show starts, so
			// it can find the form while show is still blocked.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f));
				if (form == null)
					return;
				// It is stopped before act runs, because act may open nested dialogs whose message
				// loops would keep ticking this timer.
				timer.Stop();
				acted = true;
				try
				{
					act(form);
				}
				catch (Exception ex)
				{
					// The failure is kept and rethrown after show returns. Closing the form ends
					// the modal loop, so show does return instead of hanging.
					failure = ex;
					form.Close();
				}
			};
			timer.Start();
			show();
			timer.Dispose();
			if (failure != null)
				throw failure;
			// If show returned without the form ever appearing, the test fails here instead of
			// passing silently.
			Assert.True(acted, "no form was opened");
		}

		internal static bool IsDialog(Form form)
		{
			return form is DisplayException;
		}

		internal static bool IsMailQuestion(Form form)
		{
			return form.Text == "Send mail";
		}

		internal static Action<Form> Answer(string button)
		{
			return box => box.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
		}

		/// <summary>
		/// Throwing and catching gives the exception a StackTrace, which a newly constructed
		/// exception lacks, so the details pane has a trace to check.
		/// </summary>
		internal static Exception Thrown(Exception ex)
		{
			try
			{
				throw ex;
			}
			catch (Exception caught)
			{
				return caught;
			}
		}

		[Fact]
		public void ShowExceptionShowsTheMessageInRedAndOkCloses()
		{
			Form dialog = null;
			// Per the test name, the form's CancelButton is its OK button.
			WhenOpen(IsDialog, f => { dialog = f; f.CancelButton.PerformClick(); }, () => Manager.ShowException(new Exception("Connection lost")));

			RichTextBox error = dialog.Controls.OfType<RichTextBox>().Single();
			Assert.Equal("Query Panel", dialog.Text);
			Assert.Equal("Connection lost", error.Text);
			Assert.Equal(System.Drawing.Color.Red, error.ForeColor);
			Assert.False(dialog.Visible);
		}

		[Fact]
		public void OnThreadExceptionShowsTheUnhandledException()
		{
			// Application.OnThreadException raises this event synchronously. The finally block
			// removes the handler so it does not stay registered for later tests.
			System.Threading.ThreadExceptionEventHandler handler = new System.Threading.ThreadExceptionEventHandler(new Manager().OnThreadException);
			string error = null;
			Application.ThreadException += handler;
			try
			{
				WhenOpen(IsDialog, f => { error = f.Controls.OfType<RichTextBox>().Single().Text; f.CancelButton.PerformClick(); }, () => Application.OnThreadException(new Exception("Unhandled")));
			}
			finally
			{
				Application.ThreadException -= handler;
			}
			Assert.Equal("Unhandled", error);
		}

		[Fact]
		public void DetailsShowsAndHidesThePane()
		{
			Exception ex = Thrown(new Exception("Connection lost", new InvalidOperationException("Socket closed")));
			TextBox pane = null;
			int bottomMargin = 0, shownHeight = 0, hiddenHeight = 0;
			bool shown = false, hidden = true;
			WhenOpen(IsDialog, f =>
			{
				pane = f.Controls.OfType<TextBox>().Single();
				// Each AcceptButton click toggles the details pane, so the form is expected to be
				// 370 pixels high after the first click and 180 after the second.
				f.AcceptButton.PerformClick();
				shown = pane.Visible;
				shownHeight = f.Height;
				bottomMargin = f.ClientSize.Height - pane.Bottom;
				f.AcceptButton.PerformClick();
				hidden = !pane.Visible;
				hiddenHeight = f.Height;
				f.CancelButton.PerformClick();
			}, () => Manager.ShowException(ex));

			Assert.True(shown);
			Assert.Equal(370, shownHeight);
			Assert.True(bottomMargin < 20, "the pane ends " + bottomMargin + " pixels above the bottom");
			Assert.Contains("Connection lost", pane.Text);
			Assert.Contains("Socket closed", pane.Text);
			Assert.Contains(ex.StackTrace, pane.Text);
			Assert.True(hidden);
			Assert.Equal(180, hiddenHeight);
		}

		[Fact]
		public void DetailsListTheErrorsOfAnInnerSqlException()
		{
			// The test relies on nothing answering on port 1 of loopback, so Open fails within the
			// one-second timeout and yields a real SqlException with filled Errors.
			System.Data.SqlClient.SqlException sql = Assert.Throws<System.Data.SqlClient.SqlException>(() => new System.Data.SqlClient.SqlConnection("Data Source=127.0.0.1,1;Connect Timeout=1").Open());
			string details = null;
			WhenOpen(IsDialog, f => { details = f.Controls.OfType<TextBox>().Single().Text; f.CancelButton.PerformClick(); }, () => Manager.ShowException(new Exception("Query failed", sql)));

			Assert.Contains("-----Errors returned by SQL Server-----", details);
			foreach (System.Data.SqlClient.SqlError error in sql.Errors)
				Assert.Contains("Error: " + error + System.Environment.NewLine, details);
		}

		[Fact]
		public void DialogOpenedWithAStringShowsTheMessage()
		{
			string error = null, details = null;
			WhenOpen(IsDialog, f =>
			{
				error = f.Controls.OfType<RichTextBox>().Single().Text;
				details = f.Controls.OfType<TextBox>().Single().Text;
				f.CancelButton.PerformClick();
			}, () => new DisplayException("Connection lost").ShowDialog());

			Assert.Equal("Connection lost", error);
			Assert.Contains("Connection lost", details);
		}

		[Fact]
		public void EmailSendsTheDetailsToSupportOnlyWhenTheUserSaysYes()
		{
			// aiosmtpd's default handler prints each received message to standard output, preceded
			// by the separator that is split on below.
			System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:25");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			System.Diagnostics.Process server = System.Diagnostics.Process.Start(start);
			string details = null;
			try
			{
				// Waits until the server accepts connections. After 50 failures, about five
				// seconds of sleeping, the filter no longer matches and the SocketException
				// propagates.
				for (int tries = 0; ; tries++)
				{
					try
					{
						new System.Net.Sockets.TcpClient("127.0.0.1", 25).Close();
						break;
					}
					catch (System.Net.Sockets.SocketException) when (tries < 50)
					{
						System.Threading.Thread.Sleep(100);
					}
				}
				WhenOpen(IsDialog, f =>
				{
					details = f.Controls.OfType<TextBox>().Single().Text;
					Button email = f.Controls.OfType<Button>().Single(b => b.Text == "&Email");
					// Answering Yes and then No must produce exactly one mail, which Assert.Single
					// checks below.
					WhenOpen(IsMailQuestion, Answer("Yes"), email.PerformClick);
					WhenOpen(IsMailQuestion, Answer("No"), email.PerformClick);
					f.CancelButton.PerformClick();
				}, () => Manager.ShowException(Thrown(new Exception("Connection lost"))));
			}
			finally
			{
				server.Kill();
				server.WaitForExit();
			}
			// Output is read only after the process has exited, so ReadToEnd cannot block on a
			// running server.
			string received = server.StandardOutput.ReadToEnd();
			string[] mails = received.Split(new string[] { "---------- MESSAGE FOLLOWS ----------" }, StringSplitOptions.RemoveEmptyEntries);

			Assert.Single(mails);
			Assert.Contains("To: <support@helpdesk.example>", mails[0]);
			Assert.Contains("Subject: Query Panel error report: ", mails[0]);
			Assert.Contains(details.Trim(), mails[0]);
		}
	}
}
