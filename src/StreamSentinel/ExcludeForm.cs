using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace StreamSentinel {
	/// <summary>
	/// Окно списка исключаемых адресов
	/// </summary>
	internal class ExcludeForm : System.Windows.Forms.Form {

		#region Generated Code

		private void InitializeComponent()
		{
			this.addressList = new System.Windows.Forms.ListBox();
			this.addressBox = new System.Windows.Forms.TextBox();
			this.addButton = new System.Windows.Forms.Button();
			this.removeButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// addressList
			// 
			this.addressList.Location = new System.Drawing.Point(12, 12);
			this.addressList.Name = "addressList";
			this.addressList.Size = new System.Drawing.Size(200, 160);
			this.addressList.TabIndex = 0;
			// 
			// addressBox
			// 
			this.addressBox.Location = new System.Drawing.Point(12, 182);
			this.addressBox.Name = "addressBox";
			this.addressBox.Size = new System.Drawing.Size(200, 20);
			this.addressBox.TabIndex = 1;
			// 
			// addButton
			// 
			this.addButton.Location = new System.Drawing.Point(222, 180);
			this.addButton.Name = "addButton";
			this.addButton.Size = new System.Drawing.Size(90, 24);
			this.addButton.TabIndex = 2;
			this.addButton.Text = "Добавить";
			this.addButton.Click += new System.EventHandler(this.addButton_Click);
			// 
			// removeButton
			// 
			this.removeButton.Location = new System.Drawing.Point(222, 12);
			this.removeButton.Name = "removeButton";
			this.removeButton.Size = new System.Drawing.Size(90, 24);
			this.removeButton.TabIndex = 3;
			this.removeButton.Text = "Удалить";
			this.removeButton.Click += new System.EventHandler(this.removeButton_Click);
			// 
			// closeButton
			// 
			this.closeButton.Location = new System.Drawing.Point(222, 214);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(90, 24);
			this.closeButton.TabIndex = 4;
			this.closeButton.Text = "Закрыть";
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// ExcludeForm
			// 
			this.AcceptButton = this.addButton;
			this.CancelButton = this.closeButton;
			this.ClientSize = new System.Drawing.Size(324, 250);
			this.Controls.Add(this.addressList);
			this.Controls.Add(this.addressBox);
			this.Controls.Add(this.addButton);
			this.Controls.Add(this.removeButton);
			this.Controls.Add(this.closeButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ExcludeForm";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Исключаемые адреса";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private System.Windows.Forms.ListBox addressList;
		private System.Windows.Forms.TextBox addressBox;
		private System.Windows.Forms.Button addButton;
		private System.Windows.Forms.Button removeButton;
		private System.Windows.Forms.Button closeButton;

		/// <summary>
		/// Редактируемый список
		/// </summary>
		private List<IPAddress> list;

		public ExcludeForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Задаёт список, который окно изменяет
		/// </summary>
		public void SetList(List<IPAddress> list)
		{
			// The window edits the caller's list in place. There is no cancel: every add and
			// remove takes effect at once.
			this.list = list;
			addressList.Items.Clear();
			foreach (IPAddress address in list)
				addressList.Items.Add(address);
		}

		private void addButton_Click(object sender, EventArgs e)
		{
			IPAddress address;
			// Only an IP address is added, and only once.
			if (IPAddress.TryParse(addressBox.Text.Trim(), out address) && !list.Contains(address))
			{
				list.Add(address);
				addressList.Items.Add(address);
				addressBox.Text = "";
			}
		}

		private void removeButton_Click(object sender, EventArgs e)
		{
			if (addressList.SelectedItem == null)
				return;
			// The list box holds the same IPAddress objects as the list. Remove uses IPAddress
			// value equality, so both stay in step.
			list.Remove((IPAddress)addressList.SelectedItem);
			addressList.Items.Remove(addressList.SelectedItem);
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
