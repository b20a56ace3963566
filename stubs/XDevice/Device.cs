// Stand-in for the audio processing device that XConsole drives: it listens on 127.0.0.1, keeps the device's state
// (identity, names, 30 presets, switches, network, lock, data values, meters) and answers every frame from that state.
// After %RS0 95 it is its boot loader and writes the image it takes to a file. Start: XDevice <TCP port> [image file]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace XDevice
{
	public class Device
	{
		public string strProduct = "XP-ACME", strVer = "0902", strName = "Stage Left", strPassword = "1234", strEditName;
		public string[] strProgName = new string[30];
		// Settings ('%' codes) and the current program's data, by "code type unit2 unit3"; the 30 presets hold data
		public Dictionary<string, int> mapSet = new Dictionary<string, int>();
		public Dictionary<string, int> mapDat = new Dictionary<string, int>();
		public Dictionary<string, int>[] mapPreset = new Dictionary<string, int>[30];
		public int nProg, nPort, nImageId = -1;
		public int[] nLevel = new int[8];
		public bool bPause, bModified;
		public string strImageFile;
		TcpListener listener;
		NetworkStream stream;
		List<byte> listOut = new List<byte>();
		bool bBoot;

		static void Main(string[] args)
		{
			new Device(int.Parse(args[0]), args.Length > 1 ? args[1] : "image.bin").Run();
		}

		public Device(int _nPort, string _strImageFile)
		{
			strImageFile = _strImageFile;
			listener = new TcpListener(IPAddress.Loopback, _nPort);
			listener.Start();
			nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			for (int c = 0; c < 8; c++)
			{
				mapSet["%MP0 0 0 " + c] = c < 4 ? 1 : 0;
				mapSet["%PH0 0 0 " + c] = c < 2 ? 1 : 0;
			}
			mapSet["%bM0 0 0 0"] = 1;
			byte[] nIP = IPAddress.Loopback.GetAddressBytes();
			for (int i = 0; i < 12; i++)
				mapSet["%EN0 0 0 " + i] = i < 4 ? nIP[i] : i == 8 ? 255 : 0;
			mapSet["%nN0 0 0 0"] = 1;
			for (int i = 0; i < 18; i++)
				mapSet["%LK0 0 0 " + i] = 0;
			mapSet["%nS0 0 0 0"] = 1;
			mapSet["%PO0 0 0 0"] = 30;
			for (int p = 0; p < 30; p++)
			{
				strProgName[p] = "Prog" + (p + 1).ToString("00");
				mapPreset[p] = new Dictionary<string, int>();
				for (int c = 0; c < 8; c++)
					mapPreset[p]["XTP0 1 " + c + " 0"] = 40 + p + c;
			}
			Recall(0);
		}

		public void Run()
		{
			while (true)
				using (TcpClient client = listener.AcceptTcpClient())
				{
					Console.WriteLine("connected");
					stream = client.GetStream();
					try
					{
						Serve();
					}
					catch (IOException)
					{
					}
					Console.WriteLine("disconnected");
				}
		}

		void Serve()
		{
			List<byte> listRx = new List<byte>();
			byte[] buf = new byte[4096];
			int n, nEnd;

			while ((n = stream.Read(buf, 0, buf.Length)) > 0)
			{
				while (bPause)
					Thread.Sleep(50);
				for (int i = 0; i < n; i++)
					listRx.Add(buf[i]);
				if (bBoot)
					Boot(listRx);
				else
					while ((nEnd = listRx.IndexOf(2)) >= 0)
					{
						Frame(listRx.GetRange(0, nEnd + 1));
						listRx.RemoveRange(0, bBoot ? listRx.Count : nEnd + 1);
					}
			}
		}

		// The boot loader takes 0x02, the device ID, 0x03 and 128 blocks of 2050 bytes
		void Boot(List<byte> listRx)
		{
			if (listRx.Count < 3 + 128 * 2050)
				return;
			nImageId = listRx[1];
			File.WriteAllBytes(strImageFile, listRx.GetRange(3, 128 * 2050).ToArray());
			Console.WriteLine("boot loader: device ID " + nImageId.ToString("X2") + ", " + (listRx.Count - 3) + " bytes written to " + strImageFile);
			listRx.Clear();
			bBoot = false;
		}

		static int Num(List<byte> listFrame, int nStart, int nCount)
		{
			int n = 0;
			for (int i = nStart; i < nStart + nCount; i++)
				n = n * 64 + listFrame[i] - 32;
			return n;
		}

		static int Enc(char c)
		{
			return c >= ' ' && c <= '~' ? c - ' ' : 0;
		}

		// Parses SOH, two header bytes, items, checksum, end; answers each item
		void Frame(List<byte> listFrame)
		{
			int k, n, nSum = 0, nLen = listFrame.Count;
			int nStart = listFrame.IndexOf(1);
			string strLog = "frame:";

			for (k = nStart; k >= 0 && k < nLen - 2; k++)
				nSum += listFrame[k];
			if (nStart < 0 || nLen - nStart < 5 || listFrame[nLen - 2] != (nSum & 63) + 32)
			{
				Console.WriteLine("frame rejected");
				return;
			}
			listOut.Clear();
			for (k = nStart + 3; k < nLen - 2; )
			{
				string strCode = "";
				int[] nField = { -1, -1, -1, -1 };
				int nValue = -1;
				bool bWrite = false;
				for (n = listFrame[k++] + 1; n > 0; n--)
					strCode += (char)listFrame[k++];
				while (k < nLen - 2 && (n = listFrame[k]) >= 9 && n <= 31)
				{
					k++;
					if (n <= 12)
						nField[n - 9] = Num(listFrame, k++, 1);
					else if (n == 31)
						bWrite = true;
					else
					{
						nValue = Num(listFrame, k, n - 15);
						k += n - 15;
					}
				}
				strLog += (bWrite ? " write " : " read ") + strCode + " " + string.Join(" ", nField) + (nValue >= 0 ? " = " + nValue : "") + ";";
				Item(strCode, nField, nValue, bWrite);
			}
			Console.WriteLine(strLog);
			if (listOut.Count > 0)
				Flush();
		}

		// Commands are answered with their value; data written is stored and answered as data
		void Item(string strCode, int[] nField, int nValue, bool bWrite)
		{
			string strKey = strCode + " " + nField[0] + " " + nField[1] + " " + nField[2];
			bool bData = bWrite && "%SU0 %PR0 %PS0 %PU0 %PD0 %SD0".IndexOf(strCode) < 0;

			if (strCode == "MTR0")
			{
				for (int t = 0; t < 2; t++)
					for (int c = 0; c < 8; c++)
						Add("MTR0", t, c, 0, Meter(t, c), true);
				for (int c = 0; c < 8; c++)
					nLevel[c] = (nLevel[c] + c + 1) % 64;
				return;
			}
			if (strCode == "%SU0")
				Dump();
			else if (strCode == "%RS0" && nValue == 95)
			{
				bBoot = true;
				stream.Write(new byte[] { 2, 2 }, 0, 2);
				return;
			}
			else if (strCode == "%PR0")
				Recall(nValue);
			else if (strCode == "%PS0")
			{
				strProgName[nValue] = strEditName;
				mapPreset[nValue] = new Dictionary<string, int>(mapDat);
				Recall(nValue);
			}
			else if (strCode == "%PN0" && bWrite)
				strEditName = strEditName.PadRight(12).Remove(nField[2], 1).Insert(nField[2], "" + (char)(nValue + ' ')).TrimEnd();
			else if (bData && strCode[0] == '%')
				mapSet[strKey] = nValue;
			else if (bData)
			{
				mapDat[strKey] = nValue;
				bModified = true;
			}
			Add(strCode, nField[0], nField[1], nField[2], nValue, bData);
		}

		void Recall(int n)
		{
			nProg = n;
			strEditName = strProgName[n];
			mapDat = new Dictionary<string, int>(mapPreset[n]);
			bModified = false;
		}

		// Input c while its mic is enabled; the output follows it at the XTP0 level in percent
		int Meter(int nType, int c)
		{
			int nIn = mapSet["%MP0 0 0 " + c] != 0 ? nLevel[c] : 0;
			return nType == 0 ? nIn : nIn * mapDat["XTP0 1 " + c + " 0"] / 100;
		}

		void Add(string strCode, int nType, int nUnit2, int nUnit3, int nValue, bool bData)
		{
			int[] nField = { nType, nUnit2, nUnit3 };
			listOut.Add((byte)(strCode.Length - 1));
			foreach (char c in strCode)
				listOut.Add((byte)c);
			for (int i = 0; i < 3; i++)
				if (nField[i] >= 0)
				{
					listOut.Add((byte)(9 + i));
					listOut.Add((byte)(nField[i] + 32));
				}
			if (nValue >= 0)
			{
				listOut.Add(16 + 5);
				for (int i = 5; i >= 0; i--)
					listOut.Add((byte)(((nValue >> (6 * i)) & 63) + 32));
			}
			if (bData)
				listOut.Add(31);
		}

		void Flush()
		{
			int nSum = 1 + 32 + 32;
			List<byte> listBuf = new List<byte> { 1, 32, 32 };
			foreach (byte b in listOut)
				nSum += b;
			listBuf.AddRange(listOut);
			listBuf.Add((byte)((nSum & 63) + 32));
			listBuf.Add(2);
			stream.Write(listBuf.ToArray(), 0, listBuf.Count);
			listOut.Clear();
		}

		void Text(string strCode, int nUnit2, string str, bool bEncode)
		{
			for (int j = 0; j < str.Length; j++)
				Add(strCode, 0, nUnit2, j, bEncode ? Enc(str[j]) : str[j], true);
			Flush();
		}

		// The up sync: every frame of text, the channel counts, then settings and data, then %SU0
		void Dump()
		{
			Text("%NP0", 0, strProduct.PadRight(12), false);
			Text("%NV0", 0, strVer, false);
			Text("%ND0", 0, strName.PadRight(12), true);
			for (int p = 0; p < 30; p++)
				Text("%PN0", p, (p == nProg ? strEditName : strProgName[p]).PadRight(12), true);
			Text("%LP0", 0, strPassword, true);
			Add("%nI0", -1, -1, -1, 8, false);
			Flush();
			Add("%nO0", -1, -1, -1, 8, false);
			Flush();
			mapSet["%Pn0 0 0 0"] = nProg;
			mapSet["%Pb0 0 0 0"] = bModified ? 1 : 0;
			foreach (Dictionary<string, int> map in new[] { mapSet, mapDat })
				foreach (KeyValuePair<string, int> dat in map)
				{
					string[] str = dat.Key.Split(' ');
					Add(str[0], int.Parse(str[1]), int.Parse(str[2]), int.Parse(str[3]), dat.Value, true);
				}
			Flush();
		}
	}
}
