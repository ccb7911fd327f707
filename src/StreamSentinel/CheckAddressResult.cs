using System.Net;
using System.Windows.Forms;

namespace StreamSentinel
{
	/// <summary>
	/// Запрос на проверку адреса и его результат
	/// </summary>
	class CheckAddressResult
	{
		/// <summary>
		/// Проверяемая строка: IP адрес, URL или имя узла
		/// </summary>
		public string InputString;
		public IPAddress Address;
		public bool ErrorFlag;
		public string ErrorTitle;
		public string ErrorString;
		/// <summary>
		/// Показывать ошибку, возникшую при проверке
		/// </summary>
		public bool ShowError = true;
		/// <summary>
		/// Дополнительные строки панели
		/// </summary>
		public string[] extratext;
		/// <summary>
		/// Окно, открытое во время запроса
		/// </summary>
		public Form currentForm;
	}
}
