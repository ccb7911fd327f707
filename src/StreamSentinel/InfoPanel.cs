using System;
using System.Drawing;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

namespace StreamSentinel {
	/// <summary>
	/// Окно информационной панели
	/// </summary>
	internal class InfoPanel : System.Windows.Forms.Form {
		/// <summary>
		/// Перо для обводки
		/// </summary>
		private Pen pen1 = new Pen(Color.White, 1);

		/// <summary>
		/// Цвет для градиента
		/// </summary>
		private Brush brush1;

        /// <summary>
        /// Флаг использования плавного закрытия и исчезновения окна (эксперимент)
        /// </summary>
        public bool UseFading = false;

		/// <summary>
		/// Палитра цветов для текста
		/// </summary>
		private Color textColor = Color.White;

		/// <summary>
		/// Кисть текста
		/// </summary>
		private Brush fontBrush = new SolidBrush(Color.White);

		/// <summary>
		/// Иконки для линий
		/// </summary>
		public Dictionary<int,Bitmap> LineIcons = null;

		/// <summary>
		/// Иконка к адресу или типу нарушения
		/// </summary>
		public InfoPanelIcon SymbolIcon;

		/// <summary>
		/// Шрифт для адреса
		/// </summary>
		private Font addressFont = new Font(new FontFamily("Arial"), 12, FontStyle.Bold);
		/// <summary>
		/// Шрифт абонентской строки
		/// </summary>
		public Font PanelFont
		{
			get { return this.addressFont; }
			set 
			{ 
				// The panel's own default font is replaced by the shared settings font.
				this.addressFont.Dispose();
				this.addressFont = value;
				// The icon font follows the size of the address font.
				this.iconFont.Dispose();
				this.iconFont = new Font(new FontFamily("Wingdings"), addressFont.Size);
			}
		}
        /// <summary>
        /// Шрифт панели
        /// </summary>
		public Font PanelTextFont
		{
			get { return this.priceFont; }
			set { this.priceFont.Dispose(); this.priceFont = value; }
		}

		/// <summary>
		/// Шрифт для цены или другой дополнительной информации
		/// </summary>
		private Font priceFont = new Font(new FontFamily("Arial"), 10, FontStyle.Bold);

		/// <summary>
		/// Шрифт для иконки
		/// </summary>
		private Font iconFont = new Font(new FontFamily("Wingdings"), 12);

		/// <summary>
		/// Цвет текста
		/// </summary>
		public Color TextColor
		{
			get { return textColor; }
			set
			{
				textColor = value;
				fontBrush.Dispose();
				fontBrush = new SolidBrush(textColor);
			}
		}

		/// <summary>
		/// Место появления панели
		/// </summary>
		public ShowStyle ShowStyle = ShowStyle.BottomRight;

		/// <summary>
		/// Адрес
		/// </summary>
		private string address;

		/// <summary>
		/// Адрес
		/// </summary>
		public string Address
		{
			get { return address; }
            set
            {
                address = value;
                Invalidate();
            }
		}

		/// <summary>
		/// Строки
		/// </summary>
		private string[] lines;

		/// <summary>
		/// Название определённого события
		/// </summary>
		private string title = "";

		/// <summary>
		/// Заголовок
		/// </summary>
		public string Title
		{
            get { return title; }
            set
            {
                title = value;
                Invalidate();
            }
		}

		/// <summary>
		/// Строки
		/// </summary>
		public string[] Lines
		{
			get { return lines; }
            set
            {
                lines = value;
                Invalidate();
            }
		}

		/// <summary>
		/// Количество поключений
		/// </summary>
		private int connectionNumber = 1;

		/// <summary>
		/// Количество поключений
		/// </summary>
		public int ConnectionNumber
		{
			get { return connectionNumber; }
			set
			{
                // Values below 1 are clamped to 1. The count is drawn only when it is greater than
                // 1.
                connectionNumber = Math.Max(1, value);
                Invalidate();
			}
		}

		/// <summary>
		/// Цвет фона
		/// </summary>
		public Color BackgroundGradientColor
		{
			get { return this.BackColor; }
			set
			{
				this.BackColor = value;
				if (this.brush1 != null) this.brush1.Dispose();
				// The brush is built from the current ClientRectangle and is not rebuilt on
				// resize. It fades vertically from the color to half its intensity, for example
				// (0,160,0) to (0,80,0). Alpha is dropped.
				this.brush1 = new LinearGradientBrush(ClientRectangle,
					Color.FromArgb(value.R, value.G, value.B),
					Color.FromArgb(value.R / 2, value.G / 2, value.B / 2),
					90f);
                Invalidate();
			}
		}

		/// <summary>
		/// Очистить ресурсы
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
				// The address and text fonts belong to the settings and are not disposed here.
				pen1.Dispose();
				fontBrush.Dispose();
				iconFont.Dispose();
				if (brush1 != null) brush1.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Generated Code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.timer2 = new System.Windows.Forms.Timer(this.components);
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.SuspendLayout();
			// 
			// timer1
			// 
			this.timer1.Interval = 10000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// InfoPanel_MouseClick
			// 
			this.MouseClick += new System.Windows.Forms.MouseEventHandler(this.InfoPanel_MouseClick);
			// 
			// timer2
			// 
			this.timer2.Interval = 50;
			this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
			// 
			// InfoPanel
			// 
			this.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(192)))), ((int)(((byte)(0)))));
			this.ClientSize = new System.Drawing.Size(260, 65);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.ImeMode = System.Windows.Forms.ImeMode.Off;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "InfoPanel";
			this.Opacity = 0.8500000238418579;
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.TopMost = true;
			this.ResumeLayout(false);

		}
		#endregion

        private System.Windows.Forms.Timer timer2;
        private ToolTip toolTip1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timer1;

		/// <summary>
		/// Задать инициализирующие значения
		/// </summary>
		public InfoPanel()
		{
			// Конструктор по умолчанию
			InitializeComponent();
		}

		/// <summary>
		/// Задать инициализирующие значения
		/// </summary>
		/// <param name="address">IP адрес</param>
		/// <param name="displayTime">Время отображения</param>
		/// <param name="autoHide">Автоматически скрывать панель</param>
		public InfoPanel(string address, int displayTime, bool autoHide)
		{
			InitializeComponent();
			// Инициализирующие значения
			BackgroundGradientColor = Color.FromArgb(0, 160, 0);
			Address = address;

			// Задержка
			if (autoHide)
			{
				// displayTime is given in seconds, for example 5 becomes 5000 ms.
				timer1.Interval = displayTime * 1000;
				timer1.Enabled = true;
			}
		}

		/// <summary>
		/// Инициализация и отображение всплывающей подсказки
		/// </summary>
		private void SetToolTip()
		{
			toolTip1.RemoveAll();

            StringBuilder builder = new StringBuilder();
            int linesCount = 0;

			// When lines is null the tooltip is empty. When lines is empty only the title is
			// shown. Otherwise the title and the lines are joined by newlines.
			if (this.lines != null)
			{
                linesCount = lines.Length - 1;
                if (linesCount != -1)
                {
                    builder.AppendLine(title == null ? "<untitled>" : title);
                    for (int i = 0; i < linesCount; i++)
                        builder.AppendLine(lines[i]);
                    builder.Append(lines[linesCount]);
                }
                else
                    builder.Append(title == null ? "<untitled>" : title);
            }

			toolTip1.SetToolTip(this, builder.ToString().TrimEnd('\r', '\n'));
			toolTip1.ShowAlways = true;
		}

		public void StopTimer()
		{
			timer1.Enabled = false;
		}

		/// <summary>
		/// Показать окно, но не активировать его
		/// </summary>
		public void ShowNotActive()
		{
			// Версия через статический метод
			try
			{
				// SW_SHOWNA
				MonitorApp.ShowWindow(this.Handle, 8);
			}
			catch
			{
				this.Close();
				return;
			}
		}


		/// <summary>
		/// создаём новый стиль для окна
		/// </summary>
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams retval;
				retval = base.CreateParams;
				if (!this.DesignMode)
				{
					// WS_EX_TOOLWINDOW
					retval.ExStyle |= 0x80;
				}
				return retval;
			}
		}

		/// <summary>
		/// Перерисовка фона
		/// </summary>
		/// <param name="e"></param>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// Отображаем фоновый цвет
			e.Graphics.FillRectangle(brush1, ClientRectangle);
			// обвести границы
			e.Graphics.DrawRectangle(pen1, 2, 2, Width - 5, Height - 5);
		}

		/// <summary>
		/// Отрисовка текста
		/// </summary>
		/// <returns>ширину отрисованного текста</returns>
		private int DrawString(Graphics gr, string text, Font font, Brush brush, int x, int y, int width)
		{
			SizeF size;
			// Измеряем длину строки
			size = gr.MeasureString(text, font);
			// Если длина строки больше чем требуется
			if (size.Width > width)
			{
				// ... обрезаем её графически а не программно
				String rt, lt = "";
				int c = 0;
				do
				{
					rt = lt;
					lt += text[c++];
					size = gr.MeasureString(lt + "...", font);
				} while (size.Width <= width);
				gr.DrawString(rt + "...", font, brush, x, y);
			}
			else
			{
				gr.DrawString(text, font, brush, x, y);
			}
			// Возвращаем размер отрисованного текста
			return (int)size.Width;
		}

		/// <summary>
		/// Компонует панель
		/// </summary>
        /// <returns>рекомендуемый размер панели</returns>
        public int GetRecommendedHeight()
        {
            if (this.lines == null)
                return GetLineOffset(1);
            // The count includes the title row; the extra 5 is bottom padding.
            return GetLineOffset(lines.Length + 1) + 5;
        }

        /// <summary>
        /// возвращает высоту указанной строки
        /// </summary>
        public int GetLineHeight(int index)
        {
            // Высота заголовка
            int lineHeight = 0;
            if (index == 0)
                lineHeight = (int)addressFont.GetHeight() + 4;
            else if (LineIcons != null && LineIcons.ContainsKey(index-1))
                lineHeight = Math.Max((int)priceFont.GetHeight() + 2, 16) + 2;
            else
                lineHeight = (int)priceFont.GetHeight() + 4;
            return lineHeight;
        }
        
        /// <summary>
        /// возвращает смещение в указанной строке
        /// </summary>
        public int GetLineOffset(int index)
        {
            int LineOffset = 0;
            for (int i = 0; i < index; i++)
                LineOffset = LineOffset + GetLineHeight(i);
            // The 5 is the top margin, so GetLineOffset(0) is 5.
            return LineOffset + 5;
        }

		/// <summary>
		/// Перерисовка окна
		/// </summary>
		/// <param name="e"></param>
		protected override void OnPaint(PaintEventArgs e)
		{
			// Позиция курсора
			int xposstart = 7, xpos = xposstart;

			Font font;
			// Иконка символа
			switch (SymbolIcon)
			{
				// These are glyph characters in symbol fonts, not text.
				case InfoPanelIcon.Inbound: // стрелка внутрь
					font = iconFont;
					xpos += DrawString(e.Graphics, "и", font, fontBrush, xpos, GetLineOffset(0), Width - 15);
					break;
				case InfoPanelIcon.Outbound: // стрелка наружу
					font = iconFont;
					xpos += DrawString(e.Graphics, "з", font, fontBrush, xpos, GetLineOffset(0), Width - 15);
					break;
				case InfoPanelIcon.Info:
					font = new Font("Webdings", addressFont.Size);
					xpos += DrawString(e.Graphics, "i", font, fontBrush, xpos, GetLineOffset(0), Width - 15);
					font.Dispose();
					break;
			}

			// Отображение абонентской строки (без кавычек)
            string buf = title == null ? "<untitled>" : title;
            if (connectionNumber > 1)
                buf += string.Format(" [ {0} ]", connectionNumber);

			DrawString(e.Graphics, buf, addressFont, fontBrush, xpos, GetLineOffset(0), Width - xpos - 5);

            if (lines != null)
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    if (LineIcons != null && LineIcons.ContainsKey(i))
                    {
						int LM = (int)priceFont.GetHeight();
						// These values center the 16 px icon and the text against each other. For
						// example, with a 12 px font the text moves down by 1 and the icon stays
						// put.
						int lo = LM < 16 ? (14 - LM) / 2 : 0;
						int ly = LM > 16 ? (LM - 16) / 2 : 0;
                        e.Graphics.DrawImageUnscaled(LineIcons[i], xposstart,GetLineOffset(i+1)+ly);
                            // The text starts 18 px to the right of the icon.
                            DrawString(e.Graphics, lines[i], priceFont, fontBrush, xposstart + 18, GetLineOffset(i + 1) + lo,
                                Width - 35);
                    }
                    else
                    {
                        DrawString(e.Graphics, lines[i], priceFont, fontBrush, xposstart, GetLineOffset(i + 1),
                            Width - 15);
                    }
                }
            }
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			StartClosing();
		}

		/// <summary>
		/// Закрывает окно
		/// </summary>
		private void InfoPanel_MouseClick(object sender, MouseEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// использовать красивоё появление
		/// </summary>
		private double opacityMaxLevel;
		private double opacityStep;
		int fadingduration = 300;
		int fadinginterval = 50;

		/// <summary>
		/// Плавное появление
		/// </summary>
		public void FadingShow()
		{
			opacityMaxLevel = this.Opacity;
			this.Opacity = 0;
			// The fade takes 300/50 = 6 ticks. For example, opacity 0.85 gives a step of about
			// 0.1417.
			this.opacityStep = this.opacityMaxLevel / (fadingduration / fadinginterval);
			timer2.Interval = fadinginterval;
			timer2.Enabled = true;
            ShowNotActive();
            UseFading = true;
		}

		/// <summary>
		/// Непосредственное появление
		/// </summary>
		public void SimpleShow()
		{
			opacityMaxLevel = this.Opacity;
			// The step equals the full opacity, so the first tick reaches the maximum at once.
			this.opacityStep = this.Opacity;
			this.Opacity = 0;
			timer2.Interval = fadinginterval;
			timer2.Enabled = true;
            ShowNotActive();
            UseFading = false;
		}

		/// <summary>
		/// Плавное исчезновение
		/// </summary>
		public void FadingHide()
		{
			opacityMaxLevel = this.Opacity;
			// The negative step runs the same 6 ticks down; timer2 closes the window when opacity
			// reaches 0.
			this.opacityStep = -this.opacityMaxLevel / (fadingduration / fadinginterval);
			timer2.Interval = fadinginterval;
			timer2.Enabled = true;
		}

		/// <summary>
		/// Закрывается окно
		/// </summary>
		/// <param name="useFading">Плавное закрытие окна (экспериментальная возможность)</param>
		public void StartClosing(bool useFading)
		{
			if (useFading)
			{
				FadingHide();
				return;
			}
			Close();
		}

        /// <summary>
        /// Закрывается окно
        /// </summary>
		public void StartClosing()
		{
            StartClosing(UseFading);
		}

		private void timer2_Tick(object sender, EventArgs e)
		{
			try
			{
				Opacity += opacityStep;
				if (Opacity >= opacityMaxLevel)
				{
					timer2.Enabled = false;
					Opacity = opacityMaxLevel;
                    // The tooltip is set only once the panel is fully visible.
                    this.SetToolTip();
				}
				else if (Opacity <= 0)
				{
					timer2.Enabled = false;
					Close();
				}
			}
			catch
			{
				timer2.Enabled = false;
				Close();
			}
		}

		/// <summary>
		/// возвращает признак, что панель похожа на другую панель
        /// (для фильтрации нарушений)
		/// </summary>
		public bool IsLikePanel(InfoPanel panel)
		{
			// A panel counts as similar when its title or address matches, the icon is the same,
			// and every line is equal. Both panels are expected to have their lines set.
			if (this.title == panel.title || this.address == panel.address)
				if (SymbolIcon == panel.SymbolIcon)
					if (this.lines.Length == panel.lines.Length)
					{
						int c = this.lines.Length;
						bool result = true;
						for (int i = 0; i < c && result; i++)
						{
							result = this.lines[i] == panel.lines[i];
						}
						return result;
					}
					else return false;
			return false;
		}
	}
}
