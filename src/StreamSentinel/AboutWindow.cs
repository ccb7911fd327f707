using System;
using System.Windows.Forms;

namespace StreamSentinel {
	/// <summary>
	/// Окно "О программе"
	/// </summary>
	internal class AboutWindow : System.Windows.Forms.Form {

		#region Generated Code

		/// <summary>
		/// Designer layout. The version label reads Application.ProductVersion each time the window
		/// is built.
		/// </summary>
		private void InitializeComponent()
		{
			this.nameLabel = new System.Windows.Forms.Label();
			this.versionLabel = new System.Windows.Forms.Label();
			this.closeButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// nameLabel
			// 
			this.nameLabel.AutoSize = true;
			this.nameLabel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
			this.nameLabel.Location = new System.Drawing.Point(12, 12);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Text = "Stream Sentinel";
			// 
			// versionLabel
			// 
			this.versionLabel.AutoSize = true;
			this.versionLabel.Location = new System.Drawing.Point(12, 42);
			this.versionLabel.Name = "versionLabel";
			this.versionLabel.Text = "Версия " + Application.ProductVersion;
			// 
			// closeButton
			// 
			this.closeButton.Location = new System.Drawing.Point(162, 70);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(90, 24);
			this.closeButton.TabIndex = 0;
			this.closeButton.Text = "Закрыть";
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// AboutWindow
			// 
			this.AcceptButton = this.closeButton;
			this.CancelButton = this.closeButton;
			this.ClientSize = new System.Drawing.Size(264, 106);
			this.Controls.Add(this.nameLabel);
			this.Controls.Add(this.versionLabel);
			this.Controls.Add(this.closeButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutWindow";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "О программе";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.Label versionLabel;
		private System.Windows.Forms.Button closeButton;

		public AboutWindow()
		{
			InitializeComponent();
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
