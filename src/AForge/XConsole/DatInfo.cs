using System;

namespace XConsole
{
	// The document's data titles and their codes on the wire; data codes do not start with '%', so TxAdd merges repeated writes
	public class DatInfo
	{
		string[,] strTable = { { "Int_MTR0", "MTR0" }, { "Int_XTP0", "XTP0" } };

		public string GetTitleFromMod(string strMod)
		{
			for (int i = 0; i < strTable.GetLength(0); i++)
				if (strTable[i, 1] == strMod)
					return strTable[i, 0];
			return "";
		}

		public string GetModFromTitle(string strTitle)
		{
			for (int i = 0; i < strTable.GetLength(0); i++)
				if (strTable[i, 0] == strTitle)
					return strTable[i, 1];
			return "";
		}
	}
}
