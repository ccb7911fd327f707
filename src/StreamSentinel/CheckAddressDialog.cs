using System;
using System.Windows.Forms;

namespace StreamSentinel {
	/// <summary>
	/// Окно проверки адреса
	/// </summary>
	internal class CheckAddressDialog : System.Windows.Forms.Form {

		#region Generated Code

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.addressBox = new System.Windows.Forms.TextBox();
			this.checkButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 12);
			this.label1.Name = "label1";
			this.label1.Text = "IP адрес, ссылка или имя узла:";
			// 
			// addressBox
			// 
			this.addressBox.Location = new System.Drawing.Point(12, 32);
			this.addressBox.Name = "addressBox";
			this.addressBox.Size = new System.Drawing.Size(260, 20);
			this.addressBox.TabIndex = 0;
			// 
			// checkButton
			// 
			this.checkButton.Location = new System.Drawing.Point(282, 30);
			this.checkButton.Name = "checkButton";
			this.checkButton.Size = new System.Drawing.Size(90, 24);
			this.checkButton.TabIndex = 1;
			this.checkButton.Text = "Проверить";
			this.checkButton.Click += new System.EventHandler(this.checkButton_Click);
			// 
			// CheckAddressDialog
			// 
			this.AcceptButton = this.checkButton;
			this.ClientSize = new System.Drawing.Size(384, 66);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.addressBox);
			this.Controls.Add(this.checkButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CheckAddressDialog";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Проверить адрес";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox addressBox;
		private System.Windows.Forms.Button checkButton;

		public CheckAddressDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Запускает проверку; окно снова становится доступным, когда придёт ответ
		/// </summary>
		private void checkButton_Click(object sender, EventArgs e)
		{
			string address = addressBox.Text.Trim();
			if (address == "")
				return;
			// The window stays disabled after the check starts; this method never enables it
			// again, so a second request cannot start from here.
			this.Enabled = false;
			MonitorApp.CheckAddress(address);
		}
	}
}
