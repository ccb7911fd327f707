using System;
using System.Drawing;
using System.Windows.Forms;

namespace StreamSentinel {
	/// <summary>
	/// Окно настроек
	/// </summary>
	internal class Properties : System.Windows.Forms.Form {

		#region Generated Code

		/// <summary>
		/// Designer layout. The NumericUpDown limits set here bound what SetNumber can show: width
		/// 100-1000, time 1-3600 s, panels 1-100, opacity 10-100 %, refresh 1-8760 h.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPanel = new System.Windows.Forms.TabPage();
			this.tabColors = new System.Windows.Forms.TabPage();
			this.tabLines = new System.Windows.Forms.TabPage();
			this.tabHotkeys = new System.Windows.Forms.TabPage();
			this.tabAreas = new System.Windows.Forms.TabPage();
			this.tabOther = new System.Windows.Forms.TabPage();
			this.styleLabel = new System.Windows.Forms.Label();
			this.styleBox = new System.Windows.Forms.ComboBox();
			this.widthLabel = new System.Windows.Forms.Label();
			this.widthBox = new System.Windows.Forms.NumericUpDown();
			this.timeLabel = new System.Windows.Forms.Label();
			this.timeBox = new System.Windows.Forms.NumericUpDown();
			this.autohideBox = new System.Windows.Forms.CheckBox();
			this.exclusiveBox = new System.Windows.Forms.CheckBox();
			this.queueLimitBox = new System.Windows.Forms.CheckBox();
			this.queueLengthBox = new System.Windows.Forms.NumericUpDown();
			this.opacityLabel = new System.Windows.Forms.Label();
			this.opacityBox = new System.Windows.Forms.NumericUpDown();
			this.panelFontButton = new System.Windows.Forms.Button();
			this.panelFontLabel = new System.Windows.Forms.Label();
			this.panelTextFontButton = new System.Windows.Forms.Button();
			this.panelTextFontLabel = new System.Windows.Forms.Label();
			this.fadingBox = new System.Windows.Forms.CheckBox();
			this.colorList = new System.Windows.Forms.ListBox();
			this.colorSample = new System.Windows.Forms.Panel();
			this.colorButton = new System.Windows.Forms.Button();
			this.outputList = new System.Windows.Forms.CheckedListBox();
			this.upButton = new System.Windows.Forms.Button();
			this.downButton = new System.Windows.Forms.Button();
			this.hotkeyShowBox = new System.Windows.Forms.CheckBox();
			this.hotkeyShowInput = new StreamSentinel.HotkeyInput();
			this.hotkeyCheckBox = new System.Windows.Forms.CheckBox();
			this.hotkeyCheckInput = new StreamSentinel.HotkeyInput();
			this.urlLabel = new System.Windows.Forms.Label();
			this.urlBox = new System.Windows.Forms.TextBox();
			this.xmlBox = new System.Windows.Forms.CheckBox();
			this.autoUpdateBox = new System.Windows.Forms.CheckBox();
			this.refreshBox = new System.Windows.Forms.NumericUpDown();
			this.checkUpdatesBox = new System.Windows.Forms.CheckBox();
			this.getSizeBox = new System.Windows.Forms.CheckBox();
			this.clipboardBox = new System.Windows.Forms.CheckBox();
			this.logLabel = new System.Windows.Forms.Label();
			this.logBox = new System.Windows.Forms.TextBox();
			this.autorunBox = new System.Windows.Forms.CheckBox();
			this.checkButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.tabControl1.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPanel);
			this.tabControl1.Controls.Add(this.tabColors);
			this.tabControl1.Controls.Add(this.tabLines);
			this.tabControl1.Controls.Add(this.tabHotkeys);
			this.tabControl1.Controls.Add(this.tabAreas);
			this.tabControl1.Controls.Add(this.tabOther);
			this.tabControl1.Location = new System.Drawing.Point(8, 8);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.Size = new System.Drawing.Size(424, 290);
			// 
			// tabPanel
			// 
			this.tabPanel.Controls.Add(this.styleLabel);
			this.tabPanel.Controls.Add(this.styleBox);
			this.tabPanel.Controls.Add(this.widthLabel);
			this.tabPanel.Controls.Add(this.widthBox);
			this.tabPanel.Controls.Add(this.timeLabel);
			this.tabPanel.Controls.Add(this.timeBox);
			this.tabPanel.Controls.Add(this.autohideBox);
			this.tabPanel.Controls.Add(this.exclusiveBox);
			this.tabPanel.Controls.Add(this.queueLimitBox);
			this.tabPanel.Controls.Add(this.queueLengthBox);
			this.tabPanel.Controls.Add(this.opacityLabel);
			this.tabPanel.Controls.Add(this.opacityBox);
			this.tabPanel.Controls.Add(this.panelFontButton);
			this.tabPanel.Controls.Add(this.panelFontLabel);
			this.tabPanel.Controls.Add(this.panelTextFontButton);
			this.tabPanel.Controls.Add(this.panelTextFontLabel);
			this.tabPanel.Controls.Add(this.fadingBox);
			this.tabPanel.Name = "tabPanel";
			this.tabPanel.Text = "Панель";
			// 
			// styleLabel
			// 
			this.styleLabel.AutoSize = true;
			this.styleLabel.Location = new System.Drawing.Point(8, 12);
			this.styleLabel.Name = "styleLabel";
			this.styleLabel.Text = "Положение:";
			// 
			// styleBox
			// 
			this.styleBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.styleBox.Items.AddRange(new object[] {
				new NamedOption((int)ShowStyle.TopLeft, "Слева вверху"),
				new NamedOption((int)ShowStyle.TopRight, "Справа вверху"),
				new NamedOption((int)ShowStyle.BottomLeft, "Слева внизу"),
				new NamedOption((int)ShowStyle.BottomRight, "Справа внизу")});
			this.styleBox.Location = new System.Drawing.Point(180, 8);
			this.styleBox.Name = "styleBox";
			this.styleBox.Size = new System.Drawing.Size(150, 21);
			// 
			// widthLabel
			// 
			this.widthLabel.AutoSize = true;
			this.widthLabel.Location = new System.Drawing.Point(8, 40);
			this.widthLabel.Name = "widthLabel";
			this.widthLabel.Text = "Ширина:";
			// 
			// widthBox
			// 
			this.widthBox.Location = new System.Drawing.Point(180, 36);
			this.widthBox.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
			this.widthBox.Minimum = new decimal(new int[] { 100, 0, 0, 0 });
			this.widthBox.Name = "widthBox";
			this.widthBox.Size = new System.Drawing.Size(70, 20);
			this.widthBox.Value = new decimal(new int[] { 220, 0, 0, 0 });
			// 
			// timeLabel
			// 
			this.timeLabel.AutoSize = true;
			this.timeLabel.Location = new System.Drawing.Point(8, 68);
			this.timeLabel.Name = "timeLabel";
			this.timeLabel.Text = "Время показа, с:";
			// 
			// timeBox
			// 
			this.timeBox.Location = new System.Drawing.Point(180, 64);
			this.timeBox.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
			this.timeBox.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.timeBox.Name = "timeBox";
			this.timeBox.Size = new System.Drawing.Size(70, 20);
			this.timeBox.Value = new decimal(new int[] { 10, 0, 0, 0 });
			// 
			// autohideBox
			// 
			this.autohideBox.AutoSize = true;
			this.autohideBox.Location = new System.Drawing.Point(8, 92);
			this.autohideBox.Name = "autohideBox";
			this.autohideBox.Text = "Скрывать панели автоматически";
			// 
			// exclusiveBox
			// 
			this.exclusiveBox.AutoSize = true;
			this.exclusiveBox.Location = new System.Drawing.Point(8, 116);
			this.exclusiveBox.Name = "exclusiveBox";
			this.exclusiveBox.Text = "Одна панель на адрес";
			// 
			// queueLimitBox
			// 
			this.queueLimitBox.AutoSize = true;
			this.queueLimitBox.Location = new System.Drawing.Point(8, 140);
			this.queueLimitBox.Name = "queueLimitBox";
			this.queueLimitBox.Text = "Не более панелей:";
			// 
			// queueLengthBox
			// 
			this.queueLengthBox.Location = new System.Drawing.Point(180, 138);
			this.queueLengthBox.Maximum = new decimal(new int[] { 100, 0, 0, 0 });
			this.queueLengthBox.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.queueLengthBox.Name = "queueLengthBox";
			this.queueLengthBox.Size = new System.Drawing.Size(70, 20);
			this.queueLengthBox.Value = new decimal(new int[] { 10, 0, 0, 0 });
			// 
			// opacityLabel
			// 
			this.opacityLabel.AutoSize = true;
			this.opacityLabel.Location = new System.Drawing.Point(8, 168);
			this.opacityLabel.Name = "opacityLabel";
			this.opacityLabel.Text = "Непрозрачность, %:";
			// 
			// opacityBox
			// 
			this.opacityBox.Location = new System.Drawing.Point(180, 164);
			this.opacityBox.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
			this.opacityBox.Name = "opacityBox";
			this.opacityBox.Size = new System.Drawing.Size(70, 20);
			this.opacityBox.Value = new decimal(new int[] { 80, 0, 0, 0 });
			// 
			// panelFontButton
			// 
			this.panelFontButton.Location = new System.Drawing.Point(8, 190);
			this.panelFontButton.Name = "panelFontButton";
			this.panelFontButton.Size = new System.Drawing.Size(160, 24);
			this.panelFontButton.Text = "Шрифт заголовка...";
			this.panelFontButton.Click += new System.EventHandler(this.fontButton_Click);
			// 
			// panelFontLabel
			// 
			this.panelFontLabel.AutoSize = true;
			this.panelFontLabel.Location = new System.Drawing.Point(180, 195);
			this.panelFontLabel.Name = "panelFontLabel";
			// 
			// panelTextFontButton
			// 
			this.panelTextFontButton.Location = new System.Drawing.Point(8, 218);
			this.panelTextFontButton.Name = "panelTextFontButton";
			this.panelTextFontButton.Size = new System.Drawing.Size(160, 24);
			this.panelTextFontButton.Text = "Шрифт текста...";
			this.panelTextFontButton.Click += new System.EventHandler(this.fontButton_Click);
			// 
			// panelTextFontLabel
			// 
			this.panelTextFontLabel.AutoSize = true;
			this.panelTextFontLabel.Location = new System.Drawing.Point(180, 223);
			this.panelTextFontLabel.Name = "panelTextFontLabel";
			// 
			// fadingBox
			// 
			this.fadingBox.AutoSize = true;
			this.fadingBox.Location = new System.Drawing.Point(8, 246);
			this.fadingBox.Name = "fadingBox";
			this.fadingBox.Text = "Плавное появление и переменный интервал опроса";
			// 
			// tabColors
			// 
			this.tabColors.Controls.Add(this.colorList);
			this.tabColors.Controls.Add(this.colorSample);
			this.tabColors.Controls.Add(this.colorButton);
			this.tabColors.Name = "tabColors";
			this.tabColors.Text = "Цвета";
			// 
			// colorList
			// 
			this.colorList.Items.AddRange(new object[] {
				"Фон: бесплатная зона",
				"Фон: льготная зона",
				"Фон: обычная зона",
				"Фон: ошибка",
				"Фон: сообщение",
				"Текст: бесплатная зона",
				"Текст: льготная зона",
				"Текст: обычная зона",
				"Текст: ошибка",
				"Текст: сообщение"});
			this.colorList.Location = new System.Drawing.Point(8, 8);
			this.colorList.Name = "colorList";
			this.colorList.Size = new System.Drawing.Size(220, 160);
			this.colorList.SelectedIndexChanged += new System.EventHandler(this.colorList_SelectedIndexChanged);
			// 
			// colorSample
			// 
			this.colorSample.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.colorSample.Location = new System.Drawing.Point(240, 8);
			this.colorSample.Name = "colorSample";
			this.colorSample.Size = new System.Drawing.Size(60, 40);
			// 
			// colorButton
			// 
			this.colorButton.Location = new System.Drawing.Point(240, 56);
			this.colorButton.Name = "colorButton";
			this.colorButton.Size = new System.Drawing.Size(100, 24);
			this.colorButton.Text = "Изменить...";
			this.colorButton.Click += new System.EventHandler(this.colorButton_Click);
			// 
			// tabLines
			// 
			this.tabLines.Controls.Add(this.outputList);
			this.tabLines.Controls.Add(this.upButton);
			this.tabLines.Controls.Add(this.downButton);
			this.tabLines.Name = "tabLines";
			this.tabLines.Text = "Строки";
			// 
			// outputList
			// 
			this.outputList.CheckOnClick = true;
			this.outputList.Location = new System.Drawing.Point(8, 8);
			this.outputList.Name = "outputList";
			this.outputList.Size = new System.Drawing.Size(220, 100);
			// 
			// upButton
			// 
			this.upButton.Location = new System.Drawing.Point(240, 8);
			this.upButton.Name = "upButton";
			this.upButton.Size = new System.Drawing.Size(90, 24);
			this.upButton.Text = "Вверх";
			this.upButton.Click += new System.EventHandler(this.moveButton_Click);
			// 
			// downButton
			// 
			this.downButton.Location = new System.Drawing.Point(240, 36);
			this.downButton.Name = "downButton";
			this.downButton.Size = new System.Drawing.Size(90, 24);
			this.downButton.Text = "Вниз";
			this.downButton.Click += new System.EventHandler(this.moveButton_Click);
			// 
			// tabHotkeys
			// 
			this.tabHotkeys.Controls.Add(this.hotkeyShowBox);
			this.tabHotkeys.Controls.Add(this.hotkeyShowInput);
			this.tabHotkeys.Controls.Add(this.hotkeyCheckBox);
			this.tabHotkeys.Controls.Add(this.hotkeyCheckInput);
			this.tabHotkeys.Name = "tabHotkeys";
			this.tabHotkeys.Text = "Клавиши";
			// 
			// hotkeyShowBox
			// 
			this.hotkeyShowBox.AutoSize = true;
			this.hotkeyShowBox.Location = new System.Drawing.Point(8, 12);
			this.hotkeyShowBox.Name = "hotkeyShowBox";
			this.hotkeyShowBox.Text = "Показать соединения:";
			// 
			// hotkeyShowInput
			// 
			this.hotkeyShowInput.Location = new System.Drawing.Point(180, 10);
			this.hotkeyShowInput.Name = "hotkeyShowInput";
			this.hotkeyShowInput.Size = new System.Drawing.Size(150, 20);
			// 
			// hotkeyCheckBox
			// 
			this.hotkeyCheckBox.AutoSize = true;
			this.hotkeyCheckBox.Location = new System.Drawing.Point(8, 40);
			this.hotkeyCheckBox.Name = "hotkeyCheckBox";
			this.hotkeyCheckBox.Text = "Проверить адрес:";
			// 
			// hotkeyCheckInput
			// 
			this.hotkeyCheckInput.Location = new System.Drawing.Point(180, 38);
			this.hotkeyCheckInput.Name = "hotkeyCheckInput";
			this.hotkeyCheckInput.Size = new System.Drawing.Size(150, 20);
			// 
			// tabAreas
			// 
			this.tabAreas.Controls.Add(this.urlLabel);
			this.tabAreas.Controls.Add(this.urlBox);
			this.tabAreas.Controls.Add(this.xmlBox);
			this.tabAreas.Controls.Add(this.autoUpdateBox);
			this.tabAreas.Controls.Add(this.refreshBox);
			this.tabAreas.Name = "tabAreas";
			this.tabAreas.Text = "Зоны";
			// 
			// urlLabel
			// 
			this.urlLabel.AutoSize = true;
			this.urlLabel.Location = new System.Drawing.Point(8, 12);
			this.urlLabel.Name = "urlLabel";
			this.urlLabel.Text = "Адрес списка зон:";
			// 
			// urlBox
			// 
			this.urlBox.Location = new System.Drawing.Point(8, 32);
			this.urlBox.Name = "urlBox";
			this.urlBox.Size = new System.Drawing.Size(400, 20);
			// 
			// xmlBox
			// 
			this.xmlBox.AutoSize = true;
			this.xmlBox.Location = new System.Drawing.Point(8, 60);
			this.xmlBox.Name = "xmlBox";
			this.xmlBox.Text = "Список зон в формате XML";
			// 
			// autoUpdateBox
			// 
			this.autoUpdateBox.AutoSize = true;
			this.autoUpdateBox.Location = new System.Drawing.Point(8, 86);
			this.autoUpdateBox.Name = "autoUpdateBox";
			this.autoUpdateBox.Text = "Обновлять список каждые, ч:";
			// 
			// refreshBox
			// 
			this.refreshBox.Location = new System.Drawing.Point(240, 84);
			this.refreshBox.Maximum = new decimal(new int[] { 8760, 0, 0, 0 });
			this.refreshBox.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.refreshBox.Name = "refreshBox";
			this.refreshBox.Size = new System.Drawing.Size(70, 20);
			this.refreshBox.Value = new decimal(new int[] { 24, 0, 0, 0 });
			// 
			// tabOther
			// 
			this.tabOther.Controls.Add(this.checkUpdatesBox);
			this.tabOther.Controls.Add(this.getSizeBox);
			this.tabOther.Controls.Add(this.clipboardBox);
			this.tabOther.Controls.Add(this.logLabel);
			this.tabOther.Controls.Add(this.logBox);
			this.tabOther.Controls.Add(this.autorunBox);
			this.tabOther.Name = "tabOther";
			this.tabOther.Text = "Прочее";
			// 
			// checkUpdatesBox
			// 
			this.checkUpdatesBox.AutoSize = true;
			this.checkUpdatesBox.Location = new System.Drawing.Point(8, 12);
			this.checkUpdatesBox.Name = "checkUpdatesBox";
			this.checkUpdatesBox.Text = "Проверять наличие новой версии";
			// 
			// getSizeBox
			// 
			this.getSizeBox.AutoSize = true;
			this.getSizeBox.Location = new System.Drawing.Point(8, 36);
			this.getSizeBox.Name = "getSizeBox";
			this.getSizeBox.Text = "Узнавать размер файла по ссылке";
			// 
			// clipboardBox
			// 
			this.clipboardBox.AutoSize = true;
			this.clipboardBox.Location = new System.Drawing.Point(8, 60);
			this.clipboardBox.Name = "clipboardBox";
			this.clipboardBox.Text = "Проверять адреса из буфера обмена";
			// 
			// logLabel
			// 
			this.logLabel.AutoSize = true;
			this.logLabel.Location = new System.Drawing.Point(8, 88);
			this.logLabel.Name = "logLabel";
			this.logLabel.Text = "Файл журнала:";
			// 
			// logBox
			// 
			this.logBox.Location = new System.Drawing.Point(120, 84);
			this.logBox.Name = "logBox";
			this.logBox.Size = new System.Drawing.Size(288, 20);
			// 
			// autorunBox
			// 
			this.autorunBox.AutoSize = true;
			this.autorunBox.Location = new System.Drawing.Point(8, 112);
			this.autorunBox.Name = "autorunBox";
			this.autorunBox.Text = "Запускать вместе с системой";
			// 
			// checkButton
			// 
			this.checkButton.Location = new System.Drawing.Point(8, 306);
			this.checkButton.Name = "checkButton";
			this.checkButton.Size = new System.Drawing.Size(90, 24);
			this.checkButton.Text = "Проверить";
			this.checkButton.Click += new System.EventHandler(this.checkButton_Click);
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(244, 306);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(90, 24);
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(342, 306);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(90, 24);
			this.cancelButton.Text = "Отмена";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// Properties
			// 
			this.ClientSize = new System.Drawing.Size(440, 340);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.checkButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Properties";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Настройки";
			this.tabControl1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPanel;
		private System.Windows.Forms.TabPage tabColors;
		private System.Windows.Forms.TabPage tabLines;
		private System.Windows.Forms.TabPage tabHotkeys;
		private System.Windows.Forms.TabPage tabAreas;
		private System.Windows.Forms.TabPage tabOther;
		private System.Windows.Forms.Label styleLabel;
		private System.Windows.Forms.ComboBox styleBox;
		private System.Windows.Forms.Label widthLabel;
		private System.Windows.Forms.NumericUpDown widthBox;
		private System.Windows.Forms.Label timeLabel;
		private System.Windows.Forms.NumericUpDown timeBox;
		private System.Windows.Forms.CheckBox autohideBox;
		private System.Windows.Forms.CheckBox exclusiveBox;
		private System.Windows.Forms.CheckBox queueLimitBox;
		private System.Windows.Forms.NumericUpDown queueLengthBox;
		private System.Windows.Forms.Label opacityLabel;
		private System.Windows.Forms.NumericUpDown opacityBox;
		private System.Windows.Forms.Button panelFontButton;
		private System.Windows.Forms.Label panelFontLabel;
		private System.Windows.Forms.Button panelTextFontButton;
		private System.Windows.Forms.Label panelTextFontLabel;
		private System.Windows.Forms.CheckBox fadingBox;
		private System.Windows.Forms.ListBox colorList;
		private System.Windows.Forms.Panel colorSample;
		private System.Windows.Forms.Button colorButton;
		private System.Windows.Forms.CheckedListBox outputList;
		private System.Windows.Forms.Button upButton;
		private System.Windows.Forms.Button downButton;
		private System.Windows.Forms.CheckBox hotkeyShowBox;
		private StreamSentinel.HotkeyInput hotkeyShowInput;
		private System.Windows.Forms.CheckBox hotkeyCheckBox;
		private StreamSentinel.HotkeyInput hotkeyCheckInput;
		private System.Windows.Forms.Label urlLabel;
		private System.Windows.Forms.TextBox urlBox;
		private System.Windows.Forms.CheckBox xmlBox;
		private System.Windows.Forms.CheckBox autoUpdateBox;
		private System.Windows.Forms.NumericUpDown refreshBox;
		private System.Windows.Forms.CheckBox checkUpdatesBox;
		private System.Windows.Forms.CheckBox getSizeBox;
		private System.Windows.Forms.CheckBox clipboardBox;
		private System.Windows.Forms.Label logLabel;
		private System.Windows.Forms.TextBox logBox;
		private System.Windows.Forms.CheckBox autorunBox;
		private System.Windows.Forms.Button checkButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		/// <summary>
		/// Названия строк панели соединения, по индексам outputInfo
		/// </summary>
		private static string[] outputNames = new string[] { "Программа", "Программа со значком", "Зона", "Цена" };

		/// <summary>
		/// Исходные настройки; поля, которых нет в окне, передаются без изменений
		/// </summary>
		private ApplicationSettings settings;

		/// <summary>
		/// Цвета в порядке списка colorList
		/// </summary>
		private Color[] colors;
		/// <summary>
		/// Fonts chosen in the window. They reach the settings only when Settings is read.
		/// </summary>
		private Font panelFont;
		private Font panelTextFont;

		public Properties()
		{
			InitializeComponent();
			// Autorun comes from the system, not from ApplicationSettings. okButton_Click writes
			// it back.
			autorunBox.Checked = MonitorApp.IsAutorunSet();
		}

		/// <summary>
		/// Настройки, как они изменены в окне
		/// </summary>
		public ApplicationSettings Settings
		{
			// The setter must have run first, because it fills settings, colors and the fonts.
			get
			{
				// Starts from the settings given to the setter, so fields with no control keep
				// their values.
				ApplicationSettings s = settings;
				// Needs a selected item. The setter selects the option whose Option equals the
				// stored style.
				s.panelShowStyle = (ShowStyle)((NamedOption)styleBox.SelectedItem).Option;
				s.panelWidth = (int)widthBox.Value;
				s.displayTime = (int)timeBox.Value;
				s.autohidePanel = autohideBox.Checked;
				s.exclusiveWindow = exclusiveBox.Checked;
				s.queueLimit = queueLimitBox.Checked;
				s.queueLength = (int)queueLengthBox.Value;
				// Percent to fraction: 80 becomes 0.8.
				s.opacityIndex = (float)opacityBox.Value / 100;
				s.panelFont = panelFont;
				s.panelTextFont = panelTextFont;
				s.useVariableInterval = fadingBox.Checked;
				// Indexes follow colorList and the array built in the setter: 0-4 are backgrounds,
				// 5-9 are text.
				s.Colors.AreaFree = colors[0];
				s.Colors.AreaPartlyFree = colors[1];
				s.Colors.AreaInternet = colors[2];
				s.Colors.Error = colors[3];
				s.Colors.Standart = colors[4];
				s.Colors.FontAreaFree = colors[5];
				s.Colors.FontAreaPartlyFree = colors[6];
				s.Colors.FontAreaInternet = colors[7];
				s.Colors.FontError = colors[8];
				s.Colors.FontStandart = colors[9];
				// A new array, so the running settings keep their own order and checks.
				s.outputInfo = new CheckedIndex[outputList.Items.Count];
				for (int i = 0; i < outputList.Items.Count; i++)
					s.outputInfo[i] = new CheckedIndex(((NamedOption)outputList.Items[i]).Option, outputList.GetItemChecked(i));
				s.hotkeyShowConnections = hotkeyShowBox.Checked;
				// Keys values are stored as ints; the setter casts them back.
				s.hkShowConnectionsModifiers = (int)hotkeyShowInput.Modifiers;
				s.hkShowConnectionsKey = (int)hotkeyShowInput.Key;
				s.hotkeyCheckAddress = hotkeyCheckBox.Checked;
				s.hkCheckAddressModifiers = (int)hotkeyCheckInput.Modifiers;
				s.hkCheckAddressKey = (int)hotkeyCheckInput.Key;
				s.updateUrl = urlBox.Text;
				s.useXmlAreaList = xmlBox.Checked;
				s.autoUpdate = autoUpdateBox.Checked;
				s.refreshPeriodHours = (int)refreshBox.Value;
				s.checkForUpdates = checkUpdatesBox.Checked;
				s.UseGetSize = getSizeBox.Checked;
				s.WatchClipboard = clipboardBox.Checked;
				s.logFilename = logBox.Text;
				return s;
			}
			set
			{
				// Kept for the getter, which copies over it every field the window shows.
				settings = value;
				foreach (NamedOption option in styleBox.Items)
				{
					if (option.Option == (int)value.panelShowStyle)
						styleBox.SelectedItem = option;
				}
				SetNumber(widthBox, value.panelWidth);
				SetNumber(timeBox, value.displayTime);
				autohideBox.Checked = value.autohidePanel;
				exclusiveBox.Checked = value.exclusiveWindow;
				queueLimitBox.Checked = value.queueLimit;
				SetNumber(queueLengthBox, value.queueLength);
				// Fraction to percent: 0.8 shows as 80, then it is clamped to 10-100.
				SetNumber(opacityBox, (int)Math.Round(value.opacityIndex * 100));
				panelFont = value.panelFont;
				panelTextFont = value.panelTextFont;
				ShowFonts();
				fadingBox.Checked = value.useVariableInterval;
				ColorConstants c = value.Colors;
				colors = new Color[] { c.AreaFree, c.AreaPartlyFree, c.AreaInternet, c.Error, c.Standart,
					c.FontAreaFree, c.FontAreaPartlyFree, c.FontAreaInternet, c.FontError, c.FontStandart };
				// Setting the index raises SelectedIndexChanged, which reads colors. That is why
				// colors is built first.
				colorList.SelectedIndex = 0;
				colorSample.BackColor = colors[0];
				outputList.Items.Clear();
				foreach (CheckedIndex ci in value.outputInfo)
					outputList.Items.Add(new NamedOption(ci.Index, outputNames[ci.Index]), ci.Checked);
				hotkeyShowBox.Checked = value.hotkeyShowConnections;
				hotkeyShowInput.SetValue((Keys)value.hkShowConnectionsModifiers, (Keys)value.hkShowConnectionsKey);
				hotkeyCheckBox.Checked = value.hotkeyCheckAddress;
				hotkeyCheckInput.SetValue((Keys)value.hkCheckAddressModifiers, (Keys)value.hkCheckAddressKey);
				urlBox.Text = value.updateUrl;
				xmlBox.Checked = value.useXmlAreaList;
				autoUpdateBox.Checked = value.autoUpdate;
				SetNumber(refreshBox, value.refreshPeriodHours);
				checkUpdatesBox.Checked = value.checkForUpdates;
				getSizeBox.Checked = value.UseGetSize;
				clipboardBox.Checked = value.WatchClipboard;
				logBox.Text = value.logFilename;
			}
		}

		/// <summary>
		/// A stored value outside the control's range is shown at the nearest end of it.
		/// </summary>
		private static void SetNumber(NumericUpDown box, int value)
		{
			// Example: a stored width of 50 shows as 100, and 5000 shows as 1000.
			box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
		}

		private void ShowFonts()
		{
			// panelFont and panelTextFont must not be null. Shown as name and size, for example
			// "Arial, 12".
			panelFontLabel.Text = String.Format("{0}, {1}", panelFont.Name, panelFont.SizeInPoints);
			panelTextFontLabel.Text = String.Format("{0}, {1}", panelTextFont.Name, panelTextFont.SizeInPoints);
		}

		private void fontButton_Click(object sender, EventArgs e)
		{
			FontDialog dialog = new FontDialog();
			// Both font buttons share this handler; sender picks the font to edit.
			dialog.Font = (sender == panelFontButton) ? panelFont : panelTextFont;
			if (dialog.ShowDialog() == DialogResult.OK)
			{
				if (sender == panelFontButton)
					panelFont = dialog.Font;
				else
					panelTextFont = dialog.Font;
				ShowFonts();
			}
		}

		private void colorList_SelectedIndexChanged(object sender, EventArgs e)
		{
			// SelectedIndex is -1 when nothing is selected.
			if (colorList.SelectedIndex >= 0)
				colorSample.BackColor = colors[colorList.SelectedIndex];
		}

		private void colorButton_Click(object sender, EventArgs e)
		{
			int i = colorList.SelectedIndex;
			if (i < 0)
				return;
			ColorDialog dialog = new ColorDialog();
			dialog.Color = colors[i];
			if (dialog.ShowDialog() == DialogResult.OK)
			{
				// The change stays in the array until Settings is read.
				colors[i] = dialog.Color;
				colorSample.BackColor = colors[i];
			}
		}

		/// <summary>
		/// Порядок строк списка - порядок строк панели
		/// </summary>
		private void moveButton_Click(object sender, EventArgs e)
		{
			int i = outputList.SelectedIndex;
			// Up moves to i-1 and down to i+1. The first item cannot go up and the last cannot go
			// down.
			int j = (sender == upButton) ? i - 1 : i + 1;
			if (i < 0 || j < 0 || j >= outputList.Items.Count)
				return;
			// Removing and inserting again clears the check mark, so it is saved and restored.
			object item = outputList.Items[i];
			bool check = outputList.GetItemChecked(i);
			outputList.Items.RemoveAt(i);
			outputList.Items.Insert(j, item);
			outputList.SetItemChecked(j, check);
			// Keeps the moved item selected, so repeated clicks keep moving it.
			outputList.SelectedIndex = j;
		}

		private void checkButton_Click(object sender, EventArgs e)
		{
			MonitorApp.CheckConfig(this);
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// Autorun changes only when the box differs from the system state. It is applied on
			// OK, whether or not Settings is read.
			if (autorunBox.Checked != MonitorApp.IsAutorunSet())
				MonitorApp.ModifyAutorun(autorunBox.Checked);
			this.DialogResult = DialogResult.OK;
			Close();
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			// Cancel leaves autorun as it was.
			this.DialogResult = DialogResult.Cancel;
			Close();
		}
	}
}
