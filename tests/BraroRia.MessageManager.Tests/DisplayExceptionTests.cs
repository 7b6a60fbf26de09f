using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroRia.MessageManager.Tests
{
	public class DisplayExceptionTests
	{
		// Runs show, which opens a modal form, and hands the first open form that which picks to act.
		internal static void WhenOpen(Func<Form, bool> which, Action<Form> act, Action show)
		{
			Exception failure = null;
			bool acted = false;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f));
				if (form == null)
					return;
				timer.Stop();
				acted = true;
				try
				{
					act(form);
				}
				catch (Exception ex)
				{
					failure = ex;
					form.Close();
				}
			};
			timer.Start();
			show();
			timer.Dispose();
			if (failure != null)
				throw failure;
			Assert.True(acted, "no form was opened");
		}

		internal static bool IsDialog(Form form)
		{
			return form is DisplayException;
		}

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
	}
}
