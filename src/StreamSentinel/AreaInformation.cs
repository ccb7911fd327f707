/*
 * Writes one area's name, price and address entries to a binary stream and reads them back. Load
 * must read the fields in the same order Save writes them: name, price, entry count, then each
 * AreaAddress.
 */
using System.IO;

namespace StreamSentinel
{
	/// <summary>
	/// Area information
	/// </summary>
	public class AreaInformation
	{
		public string Name;
		public string Price;
		public AreaAddress[] areaAddressList;
		
		public void Save(BinaryWriter bw)
		{
			bw.Write(Name);
			bw.Write(Price);
			bw.Write(areaAddressList.Length);
			for (int i = 0; i < areaAddressList.Length; i++)
			{
				areaAddressList[i].Save(bw);
			}
		}

		public static AreaInformation Load(BinaryReader br)
		{
			AreaInformation retval = new AreaInformation();
			retval.Name = br.ReadString();
			retval.Price = br.ReadString();
			// The count written before the entries sets the array length, so a stored count of 0
			// gives an empty list.
			retval.areaAddressList = new AreaAddress[br.ReadInt32()];
			for (int i = 0; i < retval.areaAddressList.Length; i++)
			{
				retval.areaAddressList[i] = AreaAddress.Load(br);
			}
			return retval;
		}
	}
}
