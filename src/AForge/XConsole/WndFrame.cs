/*
 * Main window: builds the menu, a text view of the document, a meter line and a status bar,
 * creates one Port per device and opens device 0's port from the command line. Requests become
 * frames: ItemAdd encodes one item, FrameSend adds the header, checksum and end byte and hands the
 * bytes to the port's TxAdd. One Send overload builds a single-item frame, while the other sends
 * the batch that SendClear and SendAdd collect in listSend. It also renders the shared Doc as text
 * and meter rows, and sends each Device menu command to port 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace XConsole
{
	public class WndFrame : Form
	{
		public Doc doc = new Doc();
		Sys sys = new Sys();
		DatInfo datInfo = new DatInfo();
		/// <summary>
		/// Indexed by device number, the same range as the Doc arrays.
		/// </summary>
		public Port[] port = new Port[Doc.nDevMax];
		public bool[] bVersionOK = new bool[Doc.nDevMax];

		MenuStrip menuMain = new MenuStrip();
		ToolStripMenuItem menuDevice = new ToolStripMenuItem("Device");
		TextBox textDat = new TextBox();
		Label labelMeter = new Label();
		StatusStrip statusMain = new StatusStrip();
		ToolStripStatusLabel labelStatus = new ToolStripStatusLabel();
		// Items collected by SendAdd: code, then type, unit2, unit3, unit4 and value
		List<KeyValuePair<string, int[]>> listSend = new List<KeyValuePair<string, int[]>>();

		public WndFrame(string[] args)
		{
			Text = "XConsole";
			ClientSize = new Size(720, 520);
			menuDevice.DropDownItems.Add("Up Sync", null, OnUpSync);
			menuDevice.DropDownItems.Add("Down Sync", null, OnDownSync);
			menuDevice.DropDownItems.Add("Upload...", null, OnUpload);
			menuDevice.DropDownItems.Add("Download...", null, OnDownload);
			menuDevice.DropDownItems.Add("Upgrade...", null, OnUpgrade);
			menuMain.Items.Add(menuDevice);
			textDat.Multiline = true;
			textDat.ReadOnly = true;
			textDat.ScrollBars = ScrollBars.Vertical;
			textDat.Font = new Font(FontFamily.GenericMonospace, 9);
			textDat.Dock = DockStyle.Fill;
			labelMeter.Font = textDat.Font;
			labelMeter.Dock = DockStyle.Bottom;
			labelMeter.Height = 40;
			statusMain.Items.Add(labelStatus);
			Controls.Add(textDat);
			Controls.Add(labelMeter);
			Controls.Add(statusMain);
			Controls.Add(menuMain);
			MainMenuStrip = menuMain;
			FormClosed += OnClose;

			// Each Port receives this window, the Doc and the Sys, so all ports share one
			// document.
			for (int i = 0; i < Doc.nDevMax; i++)
				port[i] = new Port(this, doc, sys, i);

			IPAddress ip;
			// With fewer than two arguments no port is opened; an IPv6 address fails the
			// InterNetwork test and falls to the serial branch, and an unparsable port or baud
			// becomes 0.
			if (args.Length < 2)
				WndStatus(0, "Start: XConsole <IPv4 address> <TCP port> | XConsole <serial port> <baud>");
			else if (IPAddress.TryParse(args[0], out ip) && ip.AddressFamily == AddressFamily.InterNetwork)
				port[0].OpenPort(ip.GetAddressBytes(), sys.StrToInt32(args[1]));
			else
				port[0].OpenPort(args[0], sys.StrToInt32(args[1]));
		}

		public void WndStatus(int nDev, string str)
		{
			labelStatus.Text = str;
		}

		public void Block(int nDev, bool bBlock)
		{
			// The whole Device menu is disabled while bBlock is true, so no menu command can start
			// then.
			menuDevice.Enabled = !bBlock;
		}

		public void WndDevOpen(int nDev, bool bOpen)
		{
			if (bOpen)
				Activate();
		}

		public void RestartMsgBox()
		{
			DlgMsgBox MsgBox = new DlgMsgBox("The link to the device has stopped. Please restart XConsole.", "Message", Color.Blue, 0);
			MsgBox.ShowDialog();
		}

		// An item: length, code, the fields given (markers 9 to 12), the value (marker 16 + digits - 1), 31 for data to store
		void ItemAdd(List<byte> listBuf, bool bWrite, string strCode, int[] nField)
		{
			int i, nDigit;

			// The length byte is the code length minus one: "%PN0" gives 3.
			listBuf.Add((byte)(strCode.Length - 1));
			foreach (char c in strCode)
				listBuf.Add((byte)c);
			// A field of -1 is left out; a given field is one six-bit digit, so only its low 6
			// bits travel, e.g. 70 is sent as 6.
			for (i = 0; i < 4; i++)
				if (nField[i] != -1)
				{
					listBuf.Add((byte)(9 + i));
					listBuf.Add(sys.ConvNumToAsc(nField[i], 0));
				}
			if (nField[4] != -1)
			{
				// Finds the fewest digits, 1 to 6, whose bits cover the value: 100 needs 2 because
				// 100 >> 6 is 1 and 100 >> 12 is 0, giving marker 17 and bytes 33 and 68; the uint
				// cast makes a negative value take all 6.
				for (nDigit = 1; nDigit < 6 && ((uint)nField[4] >> (6 * nDigit)) != 0; nDigit++)
					;
				listBuf.Add((byte)(16 + nDigit - 1));
				// Counts i down from nDigit - 1 to 0, so the most significant digit goes first.
				for (i = nDigit; i-- > 0; )
					listBuf.Add(sys.ConvNumToAsc(nField[4], i));
			}
			if (bWrite)
				listBuf.Add(31);
		}

		// A frame: SOH, the device number in two bytes, the items, the checksum, the end
		void FrameSend(int nDev, List<byte> listItem)
		{
			// The byte sum wraps modulo 256 and only its low 6 bits are sent: a sum of 300 gives
			// 44 and byte 76; the checksum covers SOH, the device bytes and the items, not itself
			// or the end byte.
			byte c = 0;
			List<byte> listBuf = new List<byte> { 1, sys.ConvNumToAsc(nDev, 1), sys.ConvNumToAsc(nDev, 0) };

			listBuf.AddRange(listItem);
			foreach (byte b in listBuf)
				c += b;
			listBuf.Add(sys.ConvNumToAsc(c, 0));
			listBuf.Add(2);
			port[nDev].TxAdd(listBuf.ToArray(), listBuf.Count);
		}

		public void Send(bool bWrite, string strCode, int nDev, int nType, int nUnit2, int nUnit3, int nUnit4, int nValue)
		{
			List<byte> listBuf = new List<byte>();
			// Any argument of -1 leaves that field out, and a value of -1 sends no value, as in a
			// meter read.
			ItemAdd(listBuf, bWrite, strCode, new int[] { nType, nUnit2, nUnit3, nUnit4, nValue });
			FrameSend(nDev, listBuf);
		}

		public void SendClear()
		{
			listSend.Clear();
		}

		/// <summary>
		/// Only queues the item; nothing goes out until Send(nDev, bWrite), which does not empty
		/// the list, so SendClear must start each new batch.
		/// </summary>
		public void SendAdd(string strCode, int nType, int nUnit2, int nUnit3, int nUnit4, int nValue)
		{
			listSend.Add(new KeyValuePair<string, int[]>(strCode, new int[] { nType, nUnit2, nUnit3, nUnit4, nValue }));
		}

		public void Send(int nDev, bool bWrite)
		{
			List<byte> listBuf = new List<byte>();
			foreach (KeyValuePair<string, int[]> item in listSend)
				ItemAdd(listBuf, bWrite, item.Key, item.Value);
			FrameSend(nDev, listBuf);
		}

		// Every data value of the document in one frame, and with bProgName the current program's name
		public void SendAll(int nDev, bool bProgName)
		{
			// Clearing first keeps items of an earlier batch from being sent again.
			SendClear();
			foreach (KeyValuePair<Tuple<string, int, int, int>, int> dat in doc.mapDat[nDev])
				if (dat.Key.Item1 != "Int_MTR0")
					SendAdd(datInfo.GetModFromTitle(dat.Key.Item1), dat.Key.Item2, dat.Key.Item3, dat.Key.Item4, -1, dat.Value);
			if (bProgName)
			{
				// The name is padded to 12 characters, a null name counting as empty, and each
				// character goes as its own item with unit3 as its position; "Hall" sends four
				// letters and eight spaces, which CharEncode turns into 0.
				string strName = ("" + doc.strDevProgName[nDev, doc.nProgNum[nDev]]).PadRight(12);
				for (int j = 0; j < 12; j++)
					SendAdd("%PN0", 0, doc.nProgNum[nDev], j, 0, sys.CharEncode(strName[j]));
			}
			Send(nDev, true);
		}

		// The up sync that is required waits until the device answers: the meter read asks first
		public void ReadMeter(int nDev)
		{
			// With a communication error the meter request goes out even though an up sync is
			// still required.
			if (port[nDev].bUpSyncRequired && !port[nDev].bCommError)
				port[nDev].UpSync(false);
			else
				Send(false, datInfo.GetModFromTitle("Int_MTR0"), nDev, -1, -1, -1, -1, -1);
		}

		public void ProgName(int nDev, int j, int nCode)
		{
			string strName = ("" + doc.strDevProgName[nDev, doc.nProgNum[nDev]]).PadRight(12);
			// Replaces character j of the padded name and trims trailing spaces: "Hall" with j 4
			// and code 33 becomes "HallA"; j must be 0 to 11 or Remove throws.
			doc.strDevProgName[nDev, doc.nProgNum[nDev]] = sys.StrShrink(strName.Remove(j, 1).Insert(j, "" + sys.CharDecode(nCode)));
		}

		public void ProgRecall(int nDev, int nProg)
		{
			Send(true, "%PR0", nDev, -1, -1, -1, -1, nProg);
		}

		string Row(int nDev, string strTitle, int nType)
		{
			string str = "";
			// Eight columns for unit2 0 to 7 with unit3 0, each right-aligned to width 4; values
			// never set show as 0.
			for (int i = 0; i < 8; i++)
				str += sys.NumToStr(doc.DatGet(strTitle, nDev, nType, i, 0)).PadLeft(4);
			return str;
		}

		public void UpdateMeters()
		{
			// Device 0 only: type 0 is the input row, type 1 the output row.
			labelMeter.Text = "In " + Row(0, "Int_MTR0", 0) + "\nOut" + Row(0, "Int_MTR0", 1);
		}

		public void WndDatUpdateAll()
		{
			int i, nDev = 0;
			string str;
			List<string> listLine = new List<string>();

			listLine.Add("Product " + doc.strProduct[nDev] + "   Company " + doc.strCompany + "   Version " + doc.strDevVer + (bVersionOK[nDev] ? "" : " (not supported)"));
			listLine.Add("Device " + doc.strDevName[nDev] + "   Sampling " + doc.nDevSampling[nDev] + "   Channels " + doc.nDevChInCount[nDev] + " in, " + doc.nDevChOutCount[nDev] + " out");
			// The program number is shown counting from one.
			listLine.Add("Program " + sys.NumToStr(doc.nProgNum[nDev] + 1) + " " + doc.strDevProgName[nDev, doc.nProgNum[nDev]] + (doc.bProgModified[nDev] ? " (modified)" : "") + "   OEM programs " + doc.nDevOemProgNum[nDev]);
			// Thirty names at five per line give six lines, each number padded to two digits such
			// as "07".
			for (i = 0, str = ""; i < 30; i++)
			{
				str += sys.NumToStr(i + 1, 2, 0) + " " + ("" + doc.strDevProgName[nDev, i]).PadRight(13);
				if (i % 5 == 4)
				{
					listLine.Add(str);
					str = "";
				}
			}
			for (i = 0, str = "Mic " + (doc.bDevMicExist[nDev] ? "on board" : "none") + "   enable"; i < 8; i++)
				str += doc.bDevMicEnable[nDev, i] ? " 1" : " 0";
			for (i = 0, str += "   phantom"; i < 8; i++)
				str += doc.bDevMicPhantom[nDev, i] ? " 1" : " 0";
			listLine.Add(str);
			// Joining the int arrays gives the dotted form, e.g. 192.168.0.10.
			listLine.Add("IP " + string.Join(".", doc.nDevIP) + "   Gateway " + string.Join(".", doc.nDevGateway) + "   Subnet " + string.Join(".", doc.nDevSubnet) + "   Network ID " + doc.nDevNetworkID);
			for (i = 0, str = "Lock"; i < 18; i++)
				str += " " + doc.nDevLock[nDev, i];
			listLine.Add(str);
			listLine.Add("Data Int_XTP0 out" + Row(nDev, "Int_XTP0", 1));
			textDat.Lines = listLine.ToArray();
		}

		string FileDlg(FileDialog dlg, string strFilter)
		{
			dlg.Filter = strFilter;
			// A cancelled dialog returns null, which each caller checks before using the file.
			return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
		}

		void OnUpSync(object sender, EventArgs e)
		{
			port[0].UpSync(true);
		}

		void OnDownSync(object sender, EventArgs e)
		{
			// SendAll's frame is queued between the two DownSync calls, so this order must be
			// kept.
			port[0].DownSync(true);
			SendAll(0, true);
			port[0].DownSync(false);
		}

		void OnUpload(object sender, EventArgs e)
		{
			string strFile = FileDlg(new SaveFileDialog(), "Packed data (*.xpd)|*.xpd");
			if (strFile != null)
				port[0].Upload(strFile);
		}

		void OnDownload(object sender, EventArgs e)
		{
			string strFile = FileDlg(new OpenFileDialog(), "Packed data (*.xpd)|*.xpd");
			if (strFile != null)
				port[0].Download(strFile);
		}

		void OnUpgrade(object sender, EventArgs e)
		{
			string strFile = FileDlg(new OpenFileDialog(), "Firmware image (*.bin)|*.bin|All files|*.*");
			if (strFile != null)
				port[0].Upgrade(strFile);
		}

		void OnClose(object sender, FormClosedEventArgs e)
		{
			// Closes every device's port when the window closes.
			for (int i = 0; i < Doc.nDevMax; i++)
				port[i].ClosePort();
		}
	}
}
