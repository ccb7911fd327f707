using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace StreamSentinel
{
	/// <summary>
	/// Хранит список всех зон и цен в каждой
	/// </summary>
	class PriceAreas
	{
		/// <summary>
		/// Дата обновления
		/// </summary>
		public DateTime lastUpdated;

		/// <summary>
		/// Список зон
		/// </summary>
		private ArrayList areas = new ArrayList();

		/// <summary>
		/// Конструктор по умолчанию. Присваивает value lastUpdated значение текущего времени.
		/// </summary>
		public PriceAreas()
		{
			this.lastUpdated = DateTime.Now;
		}

		/// <summary>
		/// Загрузить информацию с сайта
		/// </summary>
		/// <param name="MainPageUrl">Адрес страницы назначений списков</param>
		/// <param name="useXmlData">Использовать XML схему</param>
		public void Download(string MainPageUrl, bool useXmlData)
		{
			// Очищаем список
			this.areas.Clear();
			// Проверяем наличие ссылки
			if (MainPageUrl == "")
			{
				throw new Exception("Не указан адрес страницы");
			}
			// Открыть поток объекта HTTP соединения
			WebRequest request = WebRequest.Create(MainPageUrl);
			// The list is already cleared at this point, so a failed request or parse leaves the
			// object with no zones.
			HttpWebResponse response = (HttpWebResponse) request.GetResponse();
			Stream stream = response.GetResponseStream();
			// Открыть текстовый поток
			StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(1251));

			try
			{
				// Загрузить данные
				if (useXmlData)
				{
					this.ParseXml(reader);
				}
				else
				{
					this.Parse(reader, MainPageUrl);
				}
				// Set only after parsing has finished without throwing.
				this.lastUpdated = DateTime.Now;
			}
			finally
			{
				// Закрываем соединения
				reader.Close();
				stream.Close();
				response.Close();
			}
		}

		/// <summary>
		/// Очистить данные
		/// </summary>
		public void Clear()
		{
			this.lastUpdated = new DateTime();
			this.areas.Clear();
		}

		/// <summary>
		/// Загружает информацию о зоне и отправляет её в AreaInformation
		/// </summary>
		/// <param name="sr">Поток</param>
		/// <param name="areaInfo">Информация о зоне</param>
		private void ParseAreas(StreamReader sr, AreaInformation areaInfo)
		{
			string buffer, firstAddr, lastAddr;
			ArrayList list = new ArrayList();
			// Each matching row on a detail page is followed by two lines: the first address, then
			// the last address of the range.
			Regex rTitleTR = new Regex("^<TR class=[^>]*>");
			Regex rAddr = new Regex(@"<FONT[^>]*>([0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)");
			Match match;

			// Тут могут быть более одного адреса плюс номер маски сеть
			while (true)
			{
				buffer = sr.ReadLine();
				if (buffer == null)
					break;
				if (!rTitleTR.IsMatch(buffer) && !sr.EndOfStream)
					continue;
				// A row marker found on the very last line is not processed, because the loop ends
				// once the stream is exhausted.
				if (sr.EndOfStream)
					break;

				// Первый адрес
				buffer = sr.ReadLine();
				match = rAddr.Match(buffer);
				firstAddr = match.Groups[1].ToString();
				
				// Последний адрес
				buffer = sr.ReadLine();
				match = rAddr.Match(buffer);
				lastAddr = match.Groups[1].ToString();

				// In this path the second value passed is the range's last address. The XML path
				// passes a mask in the same position.
				list.Add(new AreaAddress(firstAddr, lastAddr));
			}

			// Создаём массив из списка
			areaInfo.areaAddressList = new AreaAddress[list.Count];
			for (int i = 0; i < list.Count; i++)
			{
				areaInfo.areaAddressList[i] = (AreaAddress)list[i];
			}
		}
		
		/// <summary>
		/// Парсить информацию
		/// </summary>
		/// <param name="sr">Поток</param>
		/// <param name="MainPageUrl">URL страницы</param>
		private void Parse(StreamReader sr, string MainPageUrl)
		{
			this.areas.Clear();
			AreaInformation areaInfo;
			string buffer;
			// Current date
			DateTime cdt = DateTime.Now;
			Regex rTitleTR = new Regex("^<TR class=[^>]*>");
			Regex rTitleFONT = new Regex(@"<FONT[^>]*>([^<]+)</FONT>");
			Regex rDateFONT = new Regex(@"<FONT[^>]*>[^0-9]*([0-9\.]+)[^<]*</FONT>");
			Regex rPriceFONT = new Regex(@"<FONT[^>]*>([0-9]+(\.[0-9]+))");
			Regex rDetailA = new Regex("<A HREF=\"([^\"]+)\">");
			Match match;
			Uri urlMain = new Uri(MainPageUrl);
			Uri urlMainDirectory = new Uri(urlMain, ".");

			// Each zone row is laid out line by line: the row tag, a skipped cell, the title, a
			// skipped line, the start date, the end date, the price, and the detail link. The
			// reads below must keep this order.
			while (true)
			{
				buffer = sr.ReadLine();
				if (buffer == null)
					break;
				if (!rTitleTR.IsMatch(buffer) && !sr.EndOfStream)
					continue;
				if (sr.EndOfStream)
					break;

				// Начинаем заполнять данные для зоны
				areaInfo = new AreaInformation();
				// TD *
				sr.ReadLine();
				// TD TITLE
				buffer = sr.ReadLine();
				match = rTitleFONT.Match(buffer);
				areaInfo.Name = match.Groups[1].ToString();
				// TD DATE FROM
				sr.ReadLine();
				buffer = sr.ReadLine();
				match = rDateFONT.Match(buffer);
				if (match.Success)
				{
					try
					{
						DateTime fdt = DateTime.Parse(match.Groups[1].ToString());
						// A zone that starts in the future is skipped.
						if (fdt > cdt)
							continue;
					}
					catch {}
				}
				// TD DATE TO
				buffer = sr.ReadLine();
				match = rDateFONT.Match(buffer);
				if (match.Success)
				{
					try
					{
						DateTime fdt = DateTime.Parse(match.Groups[1].ToString());
						// A zone that has already ended is skipped.
						if (fdt < cdt)
							continue;
					}
					catch {}
				}
				// TD PRICE
				buffer = sr.ReadLine();
				match = rPriceFONT.Match(buffer);
				areaInfo.Price = match.Groups[1].ToString();
				// TD DETAIL
				buffer = sr.ReadLine();
				match = rDetailA.Match(buffer);
				string detailUrl = match.Groups[1].ToString();
				// A zone row without a detail link has no addresses and is skipped.
				if (detailUrl == "")
					continue;
				if (detailUrl[0]=='?')
				{
					detailUrl = string.Format("{0}://{1}{2}{3}",urlMain.Scheme,urlMain.Authority,urlMain.AbsolutePath,detailUrl);
				}
				else
				{
					Uri url = new Uri(urlMainDirectory,detailUrl);
					detailUrl = url.ToString();
				}

				WebRequest request = WebRequest.Create(detailUrl);
				HttpWebResponse response = (HttpWebResponse) request.GetResponse();
				Stream stream = response.GetResponseStream();
				StreamReader ssr = new StreamReader(stream, Encoding.GetEncoding(1251));
				// Every kept zone costs one extra HTTP request to fetch its address ranges.
				try
				{
					this.ParseAreas(ssr, areaInfo);
				}
				finally
				{
					ssr.Close();
					stream.Close();
					response.Close();
				}

				// Добавить
				this.areas.Add(areaInfo);
				Console.WriteLine("{0}\t{1}", areaInfo.Name, areaInfo.Price);
			}
			// No areas
			if (this.areas.Count == 0)
			{
				throw new Exception("Не найдено ни одной зоны");
			}
		} // Parse

		/// <summary>
		/// Разбирает XML и используем его как эталон
		/// </summary>
		private void ParseXmlArea(XmlElement AreaElement, AreaInformation areaInfo)
		{
			ArrayList list = new ArrayList();
			foreach (XmlNode node in AreaElement.ChildNodes)
			{
				// Only "net" elements are read. Both the address and mask attributes are required,
				// otherwise an exception is thrown.
				if (node.NodeType==XmlNodeType.Element && node.Name=="net")
				{
					// Проверки наличия аттрибутов
					XmlAttribute address = node.Attributes["address"];
					if (address == null)
					{
						throw new Exception(String.Format("Не найден аттрибут 'address' в элементе {0}.",node.Name));
					}
					XmlAttribute mask = node.Attributes["mask"];
					if (mask == null)
					{
						throw new Exception(String.Format("Не найден аттрибут 'mask' в элементе {0}.",node.Name));
					}

									
					// Добавить значения
					list.Add(new AreaAddress(
						address.Value,
						mask.Value
						));

					
				}
			}
			// Создаём массив из списка
			areaInfo.areaAddressList = new AreaAddress[list.Count];
			for (int i = 0; i < list.Count; i++)
			{
				areaInfo.areaAddressList[i] = (AreaAddress)list[i];
			}
		}

		/// <summary>
		/// Разбирает XML и используем его как эталон
		/// </summary>
		/// <param name="sr">Текстовый поток</param>
		public void ParseXml(StreamReader sr)
		{
			this.areas.Clear();

			// Создаём объект XML документ
			XmlDocument doc = new XmlDocument();
			// Запрещаем разрешение внешних сущностей
			doc.XmlResolver = null;
			// Загружаем данные из потока
			doc.Load(sr);
			// Создаём объект представляющий корневой элемент
			XmlElement RootNode = doc.DocumentElement;

			// Проверяем корневой элемент
			if (RootNode.Name=="arealist")
			{
				// Получаем атрибут Generated
				try
				{
					// A missing or unparseable "generated" attribute falls back to the current
					// time instead of failing.
					this.lastUpdated = DateTime.Parse(RootNode.Attributes["generated"].Value);
				}
				catch
				{
					this.lastUpdated = DateTime.Now;
				}


				// Обход дочерних элементов
				foreach (XmlNode node in RootNode.ChildNodes)
				{
					if (node.NodeType==XmlNodeType.Element && node.Name=="area")
					{
						// Проверки наличия аттрибутов
						XmlAttribute AreaName = node.Attributes["name"];
						if (AreaName == null)
						{
							throw new Exception(String.Format("Не найден аттрибут 'name' в элементе {0}.",node.Name));
						}
						XmlAttribute AreaPrice = node.Attributes["price"];
						if (AreaPrice == null)
						{
							throw new Exception(String.Format("Не найден аттрибут 'price' в элементе {0}.",node.Name));	
						}
						Console.WriteLine("{0} [{1}]",AreaName.Value,AreaPrice.Value);
						// Инициализируем значения
						AreaInformation areaInfo = new AreaInformation();
						areaInfo.Name = AreaName.Value;
						areaInfo.Price = AreaPrice.Value;
						// Парсим план
						this.ParseXmlArea((XmlElement)node,areaInfo);

						// Добавить
						this.areas.Add(areaInfo);
					}
				}


				// No areas
				if (this.areas.Count == 0)
				{
					throw new Exception("Не найдено ни одной зоны");
				}

			}
			else
			{
				throw new Exception("Неверный корневой элемент");
			}
		}

		/// <summary>
		/// Сохраняет данные в XML
		/// </summary>
		/// <param name="fname"></param>
		public void SaveXML(string fname)
		{
			FileStream stream = File.Open(fname, FileMode.Create, FileAccess.Write);
			StreamWriter writer = new StreamWriter(stream, Encoding.GetEncoding(1251));
			this.SaveXML(writer);
			writer.Close();
			stream.Close();
		}

		/// <summary>
		/// Сохраняет данные в XML
		/// </summary>
		/// <param name="sw">Поток</param>
		public void SaveXML(StreamWriter sw)
		{
			sw.WriteLine("<?xml version=\"1.0\" ?>");
			// Root element <arealist generated date="">
			sw.WriteLine("<arealist generated=\"{0}\">",
				this.lastUpdated
				);
			// Areas
			foreach (AreaInformation area in this.areas)
			{
				// area
				sw.WriteLine("\t<area name=\"{0}\" price=\"{1}\">",
					System.Security.SecurityElement.Escape(area.Name),
					System.Security.SecurityElement.Escape(area.Price)
					);
				// network
				for (int i = 0; i < area.areaAddressList.Length; i++)
				{
					// The "last" attribute is written for reference only. ParseXml reads only the
					// address and mask.
					sw.WriteLine("\t\t<net address=\"{0}\" mask=\"{1}\" last=\"{2}\" />",
						area.areaAddressList[i].Address,
						area.areaAddressList[i].Mask,
						area.areaAddressList[i].GetLastAddress()
						);
				}
				sw.WriteLine("\t</area>");
			}
			// End of root element
			sw.WriteLine("</arealist>");
		} // SaveXML

		/// <summary>
		/// Сохраняет данные в CSV
		/// </summary>
		/// <param name="fname"></param>
		public void SaveCSV(string fname)
		{
			FileStream stream = File.Open(fname, FileMode.Create, FileAccess.Write);
			StreamWriter writer = new StreamWriter(stream, Encoding.GetEncoding(1251));
			this.SaveCSV(writer);
			writer.Close();
			stream.Close();
		}

		/// <summary>
		/// Сохраняет данные в CSV
		/// </summary>
		/// <param name="sw">Поток</param>
		public void SaveCSV(StreamWriter sw)
		{
			// One line is written per address range, with every field quoted and followed by a
			// semicolon, in the order name, price, first address, last address, mask.
			StringBuilder line;
			foreach (AreaInformation area in this.areas)
			{
				for (int i = 0; i < area.areaAddressList.Length; i++)
				{
					line = new StringBuilder();
					line.AppendFormat("\"{0}\";", area.Name);
					line.AppendFormat("\"{0}\";", area.Price);
					line.AppendFormat("\"{0}\";", area.areaAddressList[i].Address);
					line.AppendFormat("\"{0}\";", area.areaAddressList[i].GetLastAddress());
					line.AppendFormat("\"{0}\";", area.areaAddressList[i].Mask);
					sw.WriteLine(line.ToString());
				}
			}
		} // SaveCSV

		/// <summary>
		/// Сохраняет данные в файл
		/// </summary>
		/// <param name="fname">Имя файла</param>
		public void Save(string fname)
		{
			FileStream stream = File.Open(fname, FileMode.Create, FileAccess.Write);
			BinaryWriter writer = new BinaryWriter(stream);
			this.Save(writer);
			writer.Close();
			stream.Close();
		}

		/// <summary>
		/// Сохраняет данные в файл
		/// </summary>
		/// <param name="bw">Поток</param>
		public void Save(BinaryWriter bw)
		{
			// Binary layout: an Int64 DateTime.ToBinary value, an Int32 zone count, then each
			// zone. Load(BinaryReader) must read the same sequence.
			bw.Write(this.lastUpdated.ToBinary());
			bw.Write(this.areas.Count);
			foreach (AreaInformation area in this.areas)
			{
				area.Save(bw);
			}
		}

		/// <summary>
		/// Загружает данные из XML
		/// </summary>
		/// <param name="fname">Исходный файл</param>
		public void LoadXML(string fname)
		{
			FileStream stream = File.OpenRead(fname);
			StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(1251));
			try
			{
				this.ParseXml(reader);
			}
			finally
			{
				reader.Close();
				stream.Close();
			}
		}

		/// <summary>
		/// Загружает данные из файла
		/// </summary>
		/// <param name="fname">Исходный файл</param>
		public void Load(string fname)
		{
			FileStream stream = File.OpenRead(fname);
			BinaryReader reader = new BinaryReader(stream);
			try
			{
				this.Load(reader);
			}
			finally
			{
				reader.Close();
				stream.Close();
			}
		}

		/// <summary>
		/// Загружает данные из файла
		/// </summary>
		/// <param name="br">Поток</param>
		public void Load(BinaryReader br)
		{
			this.lastUpdated = DateTime.FromBinary(br.ReadInt64());
			int count = br.ReadInt32();
			this.areas.Clear();
			for (int i = 0; i < count; i++)
			{
				this.areas.Add(AreaInformation.Load(br));
			}
		}

		/// <summary>
		/// Влдает ли IP адрес в сеть
		/// </summary>
		/// <param name="address">адрес</param>
		/// <returns>информации о зоне</returns>
		public AreaInformation GetArea(IPAddress address)
		{
			AreaInformation retval = null;
			AreaAddress matchedAddress = null;
			// Все зоны
			foreach (AreaInformation area in this.areas)
			{
				// The first range that matches sets the initial result.
				if (retval == null)
				{
					// Все сети
					for (int i = 0; i < area.areaAddressList.Length; i++)
					{
						// Если найден и ещё не установлено
						if (area.areaAddressList[i].Belongs(address))
						{
							retval = area;
							matchedAddress = area.areaAddressList[i];
							break;                          
						}
					}
				}
				else
				{
					// Все сети
					for (int i = 0; i < area.areaAddressList.Length; i++)
					{
						// Если найден и ещё не установлено
						if (area.areaAddressList[i].Belongs(address) && ((area.areaAddressList[i].Mask.Address & matchedAddress.Mask.Address) == matchedAddress.Mask.Address))
						{
							retval = area;
							matchedAddress = area.areaAddressList[i];
							break;
						}
					}
				}
			}
			// Returns null when no zone contains the address.
			return retval;
		}
	}
}
