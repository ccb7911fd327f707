using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace StreamSentinel
{
	/// <summary>
	/// Диапазон адресов зоны: адрес сети и маска
	/// </summary>
	public class AreaAddress
	{
		/// <summary>
		/// Адрес сети
		/// </summary>
		private uint address;

		/// <summary>
		/// Маска сети
		/// </summary>
		private uint mask;

		public IPAddress Address
		{
			get { return ToIPAddress(address); }
		}

		public IPAddress Mask
		{
			get { return ToIPAddress(mask); }
		}

		/// <summary>
		/// Создаёт диапазон по адресу и маске либо по первому и последнему адресу
		/// </summary>
		/// <param name="address">Адрес сети или первый адрес диапазона</param>
		/// <param name="second">Маска сети или последний адрес диапазона</param>
		public AreaAddress(string address, string second)
		{
			this.address = ToUInt(IPAddress.Parse(address));
			uint value = ToUInt(IPAddress.Parse(second));
			// A mask is ones followed by zeros, so its inverse plus one shares no bit with the
			// inverse. Any other value is the last address of the range, and the mask is shortened
			// until both addresses fall into one network.
			if ((~value & (~value + 1)) == 0)
			{
				this.mask = value;
			}
			else
			{
				this.mask = 0xFFFFFFFF;
				while ((this.address & this.mask) != (value & this.mask))
					this.mask <<= 1;
			}
		}

		private AreaAddress(uint address, uint mask)
		{
			this.address = address;
			this.mask = mask;
		}

		/// <summary>
		/// Последний адрес диапазона
		/// </summary>
		public IPAddress GetLastAddress()
		{
			return ToIPAddress(address | ~mask);
		}

		/// <summary>
		/// Принадлежит ли IPv4 адрес диапазону
		/// </summary>
		public bool Belongs(IPAddress ipAddress)
		{
			if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
				return false;
			return (ToUInt(ipAddress) & mask) == (address & mask);
		}

		public void Save(BinaryWriter bw)
		{
			bw.Write(address);
			bw.Write(mask);
		}

		/// <summary>
		/// Reads the address and the mask in the order Save writes them.
		/// </summary>
		public static AreaAddress Load(BinaryReader br)
		{
			uint address = br.ReadUInt32();
			return new AreaAddress(address, br.ReadUInt32());
		}

		/// <summary>
		/// The first byte of the address becomes the highest byte of the number.
		/// </summary>
		private static uint ToUInt(IPAddress ipAddress)
		{
			byte[] b = ipAddress.GetAddressBytes();
			if (b.Length != 4)
				throw new FormatException(String.Format("Адрес {0} не является адресом IPv4", ipAddress));
			return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
		}

		private static IPAddress ToIPAddress(uint value)
		{
			return new IPAddress(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
		}
	}
}
