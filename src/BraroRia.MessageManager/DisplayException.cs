/*
 * Shows an exception in an error dialog. When the form loads, it puts the message in a bold red
 * summary and builds a fuller report in a hidden text box: the message, the first inner exception,
 * any SQL Server errors and the stack trace. The Details button shows or hides that box by
 * switching the form between two heights. The Email button can mail the report text.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace BraroRia.MessageManager
{
	public class DisplayException : System.Windows.Forms.Form
	{
		const int TextWidth		= 500;
        /// <summary>
        /// The collapsed height of 180 matches MinimumSize. At 370, the details box, which is
        /// anchored on all sides and starts zero tall, grows by the 190-pixel difference.
        /// </summary>
        const int TextHeight1	= 180;
		const int TextHeight2	= 370;
		/// <summary>
		/// Only the Exception constructor copies this into the window title, so changing it later
		/// affects just the email subject.
		/// </summary>
		public string ApplicationName	= "Query Panel";
		private System.Windows.Forms.PictureBox pbImage;
		private System.Windows.Forms.Button btnDetails;
		private System.Windows.Forms.TextBox txtDetails;

		private Exception myException;
		/// <summary>
		/// Stays null when the string constructor is used, so the inner and SQL sections are
		/// skipped.
		/// </summary>
		private Exception myInnerException;

		/// <summary>
		/// Starts false, matching the collapsed layout set up in InitializeComponent.
		/// </summary>
		private bool IsDetails;
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.StatusBar StatusBar;
		private System.Windows.Forms.Button btnEmail;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.RichTextBox rtfError;

		public DisplayException()
		{
			InitializeComponent();
		}

		public DisplayException(Exception ex)
		{
			InitializeComponent();
			this.myException		= ex; 
			this.myInnerException	= ex.InnerException; 
			this.Text = ApplicationName;
		}

		public DisplayException(string errMessage)
		{
			InitializeComponent();
			// This exception was never thrown, so its StackTrace is null and the report's stack
			// section holds only its heading.
			this.myException = new Exception(errMessage);
		}

		private void FormatExceptionDetails()
		{
			this.rtfError.Text = this.myException.Message;

			System.Text.StringBuilder detailedMessage = new System.Text.StringBuilder(); 

			detailedMessage.Append(System.Environment.NewLine);
			detailedMessage.Append("----- Message that describes the curent exception -----");
			detailedMessage.Append(System.Environment.NewLine);
			detailedMessage.Append(this.myException.Message);
			detailedMessage.Append(System.Environment.NewLine);

			// Only the first level of InnerException is reported; deeper nested exceptions are not
			// walked.
			if (this.myInnerException != null)
			{
				detailedMessage.Append(System.Environment.NewLine);
				detailedMessage.Append("----- Inner exception -----");
				detailedMessage.Append(System.Environment.NewLine);
				detailedMessage.Append(this.myInnerException.Message);
				detailedMessage.Append(System.Environment.NewLine);

				// The SQL Server section is added only when the inner exception, not the outer
				// one, is a SqlException.
				if (this.myInnerException is System.Data.SqlClient.SqlException) 
				{
					detailedMessage.Append(System.Environment.NewLine);
					detailedMessage.Append("-----Errors returned by SQL Server-----");
					detailedMessage.Append(System.Environment.NewLine);

					for (int i=0; i < ((SqlException) this.myInnerException).Errors.Count; i++)
					{
						detailedMessage.Append("Error: " + ((SqlException) myInnerException).Errors[i].ToString() + System.Environment.NewLine);
					}
				} 
			}

			detailedMessage.Append(System.Environment.NewLine);
			detailedMessage.Append("-----The execution stack-----");
			// No newline follows the heading, so the trace starts on the heading's own line.
			detailedMessage.Append(this.myException.StackTrace);
			detailedMessage.Append(System.Environment.NewLine);
									
			this.txtDetails.Text = detailedMessage.ToString();
		}
	
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DisplayException));
			this.pbImage = new System.Windows.Forms.PictureBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnDetails = new System.Windows.Forms.Button();
			this.txtDetails = new System.Windows.Forms.TextBox();
			this.rtfError = new System.Windows.Forms.RichTextBox();
			this.StatusBar = new System.Windows.Forms.StatusBar();
			this.btnEmail = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// pbImage
			// 
			this.pbImage.Image = ((System.Drawing.Image)(resources.GetObject("pbImage.Image")));
			this.pbImage.Location = new System.Drawing.Point(8, 8);
			this.pbImage.Name = "pbImage";
			this.pbImage.Size = new System.Drawing.Size(32, 32);
			this.pbImage.TabIndex = 3;
			this.pbImage.TabStop = false;
			// 
			// btnOK
			// 
			this.btnOK.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnOK.ForeColor = System.Drawing.SystemColors.ControlText;
			this.btnOK.Location = new System.Drawing.Point(399, 98);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(80, 24);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "&OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnDetails
			// 
			this.btnDetails.ForeColor = System.Drawing.SystemColors.ControlText;
			this.btnDetails.Location = new System.Drawing.Point(8, 98);
			this.btnDetails.Name = "btnDetails";
			this.btnDetails.Size = new System.Drawing.Size(80, 24);
			this.btnDetails.TabIndex = 0;
			this.btnDetails.Text = "&Details";
			this.btnDetails.Click += new System.EventHandler(this.btnDetails_Click);
			// 
			// txtDetails
			// 
			this.txtDetails.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.txtDetails.BackColor = System.Drawing.SystemColors.Control;
			this.txtDetails.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.txtDetails.Location = new System.Drawing.Point(8, 136);
			this.txtDetails.Multiline = true;
			this.txtDetails.Name = "txtDetails";
			this.txtDetails.ReadOnly = true;
			this.txtDetails.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtDetails.Size = new System.Drawing.Size(474, 0);
			this.txtDetails.TabIndex = 2;
			this.txtDetails.Text = "";
			this.txtDetails.Visible = false;
			// 
			// rtfError
			// 
			this.rtfError.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.rtfError.BackColor = System.Drawing.SystemColors.Control;
			this.rtfError.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.rtfError.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.rtfError.ForeColor = System.Drawing.Color.Red;
			this.rtfError.Location = new System.Drawing.Point(56, 16);
			this.rtfError.Name = "rtfError";
			this.rtfError.ReadOnly = true;
			this.rtfError.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
			this.rtfError.Size = new System.Drawing.Size(423, 70);
			this.rtfError.TabIndex = 10;
			this.rtfError.Text = "error message";
			// 
			// StatusBar
			// 
			this.StatusBar.Location = new System.Drawing.Point(0, 124);
			this.StatusBar.Name = "StatusBar";
			this.StatusBar.Size = new System.Drawing.Size(492, 22);
			this.StatusBar.TabIndex = 11;
			// 
			// btnEmail
			// 
			this.btnEmail.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.btnEmail.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnEmail.Location = new System.Drawing.Point(321, 98);
			this.btnEmail.Name = "btnEmail";
			this.btnEmail.Size = new System.Drawing.Size(80, 24);
			this.btnEmail.TabIndex = 12;
			this.btnEmail.Text = "&Email";
			this.btnEmail.Click += new System.EventHandler(this.btnEmail_Click);
			// 
			// DisplayException
			// 
			this.AcceptButton = this.btnDetails;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnOK;
			this.ClientSize = new System.Drawing.Size(492, 146);
			this.Controls.Add(this.txtDetails);
			this.Controls.Add(this.btnEmail);
			this.Controls.Add(this.rtfError);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnDetails);
			this.Controls.Add(this.pbImage);
			this.Controls.Add(this.StatusBar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(500, 180);
			this.Name = "DisplayException";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "DisplayException";
			this.Load += new System.EventHandler(this.DisplayException_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void DisplayException_Load(object sender, System.EventArgs e)
		{
			// The report is built once, before the form first appears, so both text boxes are
			// filled before any button can be clicked.
			FormatExceptionDetails();
		}

		private void btnDetails_Click(object sender, System.EventArgs e)
		{
			// Clicks while the form is minimized change nothing, so IsDetails and the height stay
			// as they were.
			if (this.WindowState == System.Windows.Forms.FormWindowState.Minimized)
				return;

			if (this.IsDetails)
			{
				this.SuspendLayout();
				// Only the height changes; the user's current width is kept in both branches.
				this.Size = new Size(this.Width, DisplayException.TextHeight1);
				this.IsDetails = false;
				this.txtDetails.Visible = false;
				this.ResumeLayout();
			}
			else
			{
				this.SuspendLayout();
				this.txtDetails.Visible = true;
				this.Size = new Size(this.Width, DisplayException.TextHeight2);
				this.IsDetails = true;
				this.ResumeLayout();
			}
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void btnEmail_Click(object sender, System.EventArgs e)
		{
			System.Web.Mail.MailMessage myMail = new System.Web.Mail.MailMessage();
			myMail.To = "support@helpdesk.example";
			myMail.From = "support@helpdesk.example";
			myMail.Subject = this.ApplicationName + " error report: " + System.DateTime.Now;
			// The body is the full report, whether or not the details box is visible, and mail is
			// sent only after the user answers Yes.
			myMail.Body = this.txtDetails.Text;
			if (MessageBox.Show("Would you like to report this error to support@helpdesk.example ?", "Send mail", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				System.Web.Mail.SmtpMail.Send(myMail);
		}
	}
}
