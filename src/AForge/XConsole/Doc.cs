/*
 * Holds each device's settings, program names and a table of data values keyed by title, type and
 * two unit numbers, which DatSet writes and DatGet reads. XmlDatSave writes the current program's
 * values to a preset file and, when packing, keeps that preset in a slot per program.
 * XmlPackedDataSave later gathers the filled slots into one file, and XmlPackedDataOpen reads one
 * program's preset from such a file back into the table.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace XConsole
{
	public class Doc
	{
		/// <summary>
		/// Sizes every per-device array here and in the window, so with 1 only device index 0 is
		/// valid.
		/// </summary>
		public const int nDevMax = 1;

		public bool[,] bDevMicEnable = new bool[nDevMax, 8];
		public bool[,] bDevMicPhantom = new bool[nDevMax, 8];
		public bool[] bDevMicExist = new bool[nDevMax];
		public int[] nDevIP = new int[4];
		public int[] nDevGateway = new int[4];
		public int[] nDevSubnet = new int[4];
		public int nDevNetworkID;
		public int[,] nDevLock = new int[nDevMax, 18];
		public int[] nDevSampling = new int[nDevMax];
		public int[] nDevOemProgNum = new int[nDevMax];
		public int[] nProgNum = new int[nDevMax];
		public bool[] bProgModified = new bool[nDevMax];
		public bool[] bProg = new bool[nDevMax];
		public bool[] bUpsyncPass = new bool[nDevMax];
		public int[] nDevChInCount = new int[nDevMax];
		public int[] nDevChOutCount = new int[nDevMax];
		public string[] strDevProductName = new string[nDevMax];
		public string[] strProduct = new string[nDevMax];
		public string[] strDevName = new string[nDevMax];
		/// <summary>
		/// Thirty names per device, indexed by program number; XmlPreset and the window index it
		/// with nProgNum, so nProgNum must stay in 0 to 29.
		/// </summary>
		public string[,] strDevProgName = new string[nDevMax, 30];
		public string strCompany = "";
		public string strDevVer = "";
		public string strDevMasterPassword = "";
		public string strDownloadPresetFileName = "";

		// Data values by title, type, unit2 and unit3, a table a device
		public Dictionary<Tuple<string, int, int, int>, int>[] mapDat = new Dictionary<Tuple<string, int, int, int>, int>[nDevMax];
		// The presets of an upload, by program, for the packed data file
		XElement[,] xPack = new XElement[nDevMax, 30];

		/// <summary>
		/// Each device needs its own empty table before DatSet or DatGet is called, or they would
		/// hit a null dictionary.
		/// </summary>
		public Doc()
		{
			for (int i = 0; i < nDevMax; i++)
				mapDat[i] = new Dictionary<Tuple<string, int, int, int>, int>();
		}

		public void DatSet(string strTitle, int nDev, int nType, int nUnit2, int nUnit3, int nValue, bool bSend, bool bUndo)
		{
			// Tuples compare their items by value, so a new tuple with the same four parts finds
			// the same entry; a repeated key overwrites, a new key adds.
			mapDat[nDev][Tuple.Create(strTitle, nType, nUnit2, nUnit3)] = nValue;
		}

		public int DatGet(string strTitle, int nDev, int nType, int nUnit2, int nUnit3)
		{
			int nValue;
			// A missing key leaves nValue at 0, so an unset value reads the same as a stored 0.
			mapDat[nDev].TryGetValue(Tuple.Create(strTitle, nType, nUnit2, nUnit3), out nValue);
			return nValue;
		}

		// The current program: its number, its name and its data values (meters are not data)
		XElement XmlPreset(int nDev)
		{
			XElement xPreset = new XElement("Preset", new XAttribute("Prog", nProgNum[nDev]), new XAttribute("Name", strDevProgName[nDev, nProgNum[nDev]]));
			// Entries come out in the dictionary's enumeration order, and the meter values are
			// skipped.
			foreach (KeyValuePair<Tuple<string, int, int, int>, int> dat in mapDat[nDev])
				if (dat.Key.Item1 != "Int_MTR0")
					xPreset.Add(new XElement("Dat", new XAttribute("Title", dat.Key.Item1), new XAttribute("Type", dat.Key.Item2),
						new XAttribute("Unit2", dat.Key.Item3), new XAttribute("Unit3", dat.Key.Item4), new XAttribute("Value", dat.Value)));
			return xPreset;
		}

		public void XmlDatSave(int nDev, string strFile, bool bPack)
		{
			XElement xPreset = XmlPreset(nDev);
			// The file is written before the copy is kept, so if Save throws, the slot keeps the
			// earlier preset for that program.
			xPreset.Save(strFile);
			if (bPack)
				xPack[nDev, nProgNum[nDev]] = xPreset;
		}

		public void XmlPackedDataSave(int nDev, string strFile)
		{
			XElement xPacked = new XElement("PackedData");
			// Slots are read in program order 0 to 29, so the packed file lists presets by program
			// number and skips programs never saved with bPack.
			for (int i = 0; i < 30; i++)
				if (xPack[nDev, i] != null)
					xPacked.Add(xPack[nDev, i]);
			xPacked.Save(strFile);
		}

		// 2: preset nProg is in the document, 1: the file lacks it, 0: the file cannot be read
		public int XmlPackedDataOpen(int nDev, string strFile, int nProg)
		{
			try
			{
				// A file that cannot be loaded, or a Dat element missing an attribute or holding a
				// non-number, throws into the catch; values already passed to DatSet before the
				// throw stay in the table.
				foreach (XElement xPreset in XElement.Load(strFile).Elements("Preset"))
					if ((int)xPreset.Attribute("Prog") == nProg)
					{
						foreach (XElement x in xPreset.Elements("Dat"))
							DatSet((string)x.Attribute("Title"), nDev, (int)x.Attribute("Type"), (int)x.Attribute("Unit2"), (int)x.Attribute("Unit3"), (int)x.Attribute("Value"), false, false);
						// Only the first preset whose Prog matches is applied.
						strDownloadPresetFileName = (string)xPreset.Attribute("Name");
						return 2;
					}
				return 1;
			}
			catch
			{
				return 0;
			}
		}
	}
}
