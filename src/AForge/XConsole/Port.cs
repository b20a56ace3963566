/*
 * Runs the PC side of a byte link to one device, over either a serial port or a TCP socket, inside
 * a Form so that its WinForms timers fire on the UI thread. TxAdd queues outgoing frames in a
 * 30000-byte ring (nTx), and OnTimer0 sends them one frame at a time. OnTimer0 also pulls incoming
 * bytes into a second ring (nRx), parses frames that begin with byte 1 and end with byte 2, and
 * writes the decoded values into the shared Doc or into register strings. OnTimer1 drives the
 * upload and download of 30 presets. The firmware upgrade is a separate state machine inside
 * OnTimer0, and both machines keep their step in nMode and their countdown in nModeTime. Traffic
 * starts only after an OpenPort overload has started timer0.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;

namespace XConsole
{
	public class Port : Form
	{
		Sys sys;
		Doc doc;
		WndFrame parent;
		/// <summary>
		/// Device index passed to every parent and doc call, so one Port instance serves exactly
		/// one device slot.
		/// </summary>
		int nDev;

		SerialPort portSerial;
		System.Windows.Forms.Timer timer0;
		System.Windows.Forms.Timer timer1;
		IContainer components;
		/// <summary>
		/// Replaced by a fresh socket on every SocketConnect, so the instance created here is never
		/// the one that connects.
		/// </summary>
		Socket portSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

		/// <summary>
		/// Size of the upgrade image buffer; nDevIDAdr points at its last two bytes (524286 + 2 =
		/// 524288).
		/// </summary>
		const int nFileSize = 524288;
		const int nDevIDAdr = 524286;

		/// <summary>
		/// Both rings follow the same rules: empty when the read and write pointers are equal, and
		/// both pointers wrap at 30000.
		/// </summary>
		byte[] nTx = new byte[30000];
		int nTxWrPtr;
		int nTxRdPtr;
		byte[] nRx = new byte[30000];
		int nRxWrPtr;
		int nRxRdPtr;

		/// <summary>
		/// These counters count timer0 ticks, not milliseconds.
		/// </summary>
		int nTimerCtr;
		int nTimerLinkCtr;
		int nMeterCtr;
		public int nTimerStatus;

		/// <summary>
		/// The upgrade sends nBlockMax blocks of nFileBlockSize bytes, 128 × 2050 = 262400 bytes,
		/// so only the front part of nFile goes out.
		/// </summary>
		const int nBlockMax = 128;
		const int nFileBlockSize = 2050;
		/// <summary>
		/// True once the last sent frame has been answered; it starts true so the first tick may
		/// send without waiting.
		/// </summary>
		bool bCommActive = true;

		// Constants above must match on Device side
		public bool bConnect;
		/// <summary>
		/// Starts true so the first valid frame reports "Connection OK".
		/// </summary>
		public bool bCommError = true;

		/// <summary>
		/// Register strings are built one character per received value through indexed
		/// Insert/Remove and copied to doc when the closing message for the same tag arrives.
		/// </summary>
		public string strDevProductNameReg = "";
		public string strDevVerReg = "";
		public string strDevNameReg = "";
		public string strProgNameReg = "";
		public string strLockPasswordReg = "";
		public int[] nLockKeyReg = new int[18];


		public byte[] nIPAdr = new byte[4];
		public int nIPPort;
		bool bSocketTrying = false;
		int nTimerSocketRetry;

		bool bBlock;
		bool bUpload;
		bool bDownload;
		/// <summary>
		/// Preset index 0 to 29 during upload and download.
		/// </summary>
		int nLoadProg;
		bool bUploadPass;
		bool bDownloadPass;

		public int nUpgradeProgress;
		public bool bUpgrade;
		int nBlock;
		int nDevID;

		public bool bUpSyncRequired = true;
		string strUploadFolder = "";
		string strPackedDataFile = "";
		byte[] nFile = new byte[nFileSize];
		/// <summary>
		/// Element 0 belongs to timer0 (upgrade) and element 1 to timer1 (upload/download);
		/// nModeTime holds remaining ticks, not seconds.
		/// </summary>
		int[] nMode = new int[2];
		int[] nModeTime = new int[2];

		DatInfo datInfo = new DatInfo();

		public bool bPortSerial = true;

		public Port(WndFrame _parent, Doc _doc, Sys _sys, int _nDev)
		{
			doc = _doc;
			sys = _sys;
			parent = _parent;
			nDev = _nDev;

			for (int i = 0; i < 2; i++)
			{
				nMode[i] = 0;
				nModeTime[i] = 0;
			}

			// Twelve spaces let the indexed Insert/Remove in OnTimer0 replace positions 0 to 11
			// while keeping the length at 12.
			for (int i = 0; i < 12; i++)
				strProgNameReg += ' ';

			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.timer0 = new System.Windows.Forms.Timer(this.components);
			this.portSerial = new System.IO.Ports.SerialPort(this.components);
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// timer0
			// 
			this.timer0.Interval = 50;
			this.timer0.Tick += new System.EventHandler(this.OnTimer0);
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.OnTimer1);
			// 
			// Port
			// 
			this.ClientSize = new System.Drawing.Size(292, 273);
			this.Name = "Port";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnClose);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Opens the port only if its name exactly matches one that SerialPort.GetPortNames
		/// reports, using 8 data bits, no parity and two stop bits. Open is not inside a try, so an
		/// exception from it reaches the caller.
		/// </summary>
		public bool OpenPort(string strPort, int nBaud)
		{
			bPortSerial = true;
			int i;
			string[] ports = SerialPort.GetPortNames();
			for (i = 0; i < ports.Length; i++)
			{
				if (ports[i] == strPort)
				{
					portSerial.PortName = strPort;
					portSerial.BaudRate = nBaud;
					portSerial.DataBits = 8;
					portSerial.Parity = Parity.None;
					portSerial.StopBits = StopBits.Two;
					portSerial.Handshake = Handshake.None;
					portSerial.ReadBufferSize = 4096;
					portSerial.Open();
					bConnect = true;
					timer0.Start();
					break;
				}
			}

			// The loop reaches the end only when no name matched, because a match breaks out
			// early.
			if (i >= ports.Length)
			{
				timer0.Stop();
				DlgMsgBox MsgBox = new DlgMsgBox("Serial Port cannot be opened: " + strPort, "Error", Color.Red, 0);
				MsgBox.ShowDialog();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Copies the first four bytes of nAdr, so the caller must pass at least four. The connect
		/// is asynchronous, and OnTimer0 learns the result by polling portSocket.Connected.
		/// </summary>
		public void OpenPort(byte[] nAdr, int nPort)
		{
			for (int i = 0; i < nIPAdr.Length; i++)
				nIPAdr[i] = nAdr[i];
			nIPPort = nPort;
			bPortSerial = false;

			SocketConnect();
			timer0.Start();
		}

		public void SocketConnect()
		{
			try
			{
				bSocketTrying = true;
				// A socket whose connect failed or whose link was lost cannot connect again: each try takes a new one
				portSocket.Close();
				portSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				portSocket.BeginConnect(new IPAddress(nIPAdr), nIPPort, new AsyncCallback(SocketConnectCallback), portSocket);
			}
			catch
			{
				try
				{
					portSocket.Disconnect(true);
				}
				catch
				{
				}

				parent.WndStatus(nDev, "TCP Connect Error");
			}
		}

		/// <summary>
		/// Runs when BeginConnect completes; a failed EndConnect leaves the socket unconnected, and
		/// OnTimer0 then retries.
		/// </summary>
		void SocketConnectCallback(IAsyncResult ar)
		{
			bSocketTrying = false;
			try
			{
				((Socket)ar.AsyncState).EndConnect(ar);
			}
			catch
			{
				parent.WndStatus(nDev, "TCP Connect CallBack Error");
			}
		}

		public void ClosePort()
		{
			portSerial.Close();
		}

		/// <summary>
		/// Stops both timers so that no further port access happens until the parent restarts
		/// things.
		/// </summary>
		void PortSerialProblem()
		{
			timer0.Stop();
			timer1.Stop();

			DlgMsgBox MsgBox = new DlgMsgBox("USB Port Error. Save current data to Hard Disk if necessary", "Error", Color.Red, 0);
			MsgBox.ShowDialog();
			parent.RestartMsgBox();
		}

		/// <summary>
		/// Reads at most 1024 available bytes per call. The chunk is appended only if it is smaller
		/// than the free space, so the write pointer never catches the read pointer. Example: with
		/// read 100 and write 29950, the free space is 100 + 30000 − 29950 = 150, so a 149-byte
		/// chunk is stored and a 150-byte chunk is dropped whole.
		/// </summary>
		void PortRx()
		{
			int i;
			int nSize = 0;
			byte[] buf = new byte[1024];

			if (bPortSerial)
			{
				try
				{
					nSize = portSerial.BytesToRead;
					if (nSize > 1024)
						nSize = 1024;
					if (nSize > 0)
						portSerial.Read(buf, 0, nSize);
				}
				catch
				{
					PortSerialProblem();
				}
			}
			else
			{
				try
				{
					nSize = portSocket.Available;
					if (nSize > 1024)
						nSize = 1024;
					if (nSize > 0)
						portSocket.Receive(buf, 0, nSize, SocketFlags.None);
				}
				catch
				{
					nSize = 0;
					parent.WndStatus(nDev, "TCP Receive Error");
				}
			}

			if (nRxRdPtr == nRxWrPtr || (nRxRdPtr < nRxWrPtr && nSize < nRxRdPtr + 30000 - nRxWrPtr)
				|| (nRxRdPtr > nRxWrPtr && nSize < nRxRdPtr - nRxWrPtr))
			{
				for (i = 0; i < nSize; i++)
				{
					nRx[nRxWrPtr] = buf[i];
					if (++nRxWrPtr >= 30000)
						nRxWrPtr = 0;
				}
			}
		}

		/// <summary>
		/// Example of the wrap: with read 29990 and write 10, the count is 10 + 30000 − 29990 = 20.
		/// </summary>
		int RxCount()
		{
			if (nRxWrPtr >= nRxRdPtr)
				return nRxWrPtr - nRxRdPtr;
			else
				return nRxWrPtr + 30000 - nRxRdPtr;
		}

		/// <summary>
		/// Does not check nOffset against RxCount; callers keep the offset below the count.
		/// </summary>
		byte RxPeek(int nOffset)
		{
			int i = nRxRdPtr + nOffset;
			if (i >= 30000)
				i -= 30000;
			return nRx[i];
		}

		void RxEat(int nCount)
		{
			nRxRdPtr += nCount;
			if (nRxRdPtr >= 30000)
				nRxRdPtr -= 30000;
		}

		/// <summary>
		/// Discards any unread bytes.
		/// </summary>
		public void RxClr()
		{
			nRxRdPtr = 0;
			nRxWrPtr = 0;
		}

		public void TxClr()
		{
			nTxWrPtr = 0;
			nTxRdPtr = 0;
		}

		int TxCount()
		{
			if (nTxWrPtr >= nTxRdPtr)
				return nTxWrPtr - nTxRdPtr;
			else
				return nTxWrPtr + 30000 - nTxRdPtr;
		}

		byte TxPeek(int nOffset)
		{
			int i = nTxRdPtr + nOffset;
			if (i >= 30000)
				i -= 30000;
			return nTx[i];
		}

		/// <summary>
		/// Writes at the write pointer plus nOffset and does nothing if that offset plus the queued
		/// count reaches 30000. A byte is stored only if stepping past it would not land on
		/// nTxRdPtr; otherwise it is skipped, so one slot always stays free and the tail of an
		/// oversized nBuf is lost.
		/// </summary>
		void Tx(byte[] nBuf, int nOffset, int nSize)
		{
			if (nOffset + TxCount() >= 30000)
				return;
			int i = nTxWrPtr + nOffset;
			if (i >= 30000)
				i -= 30000;

			for (int j = 0; j < nSize; j++)
			{
				if ((i != 29999 && i + 1 != nTxRdPtr) || (i == 29999 && nTxRdPtr != 0))
				{
					nTx[i++] = nBuf[j];
					if (i >= 30000)
						i = 0;
				}
			}
			nTxWrPtr = i;
		}

		/// <summary>
		/// Overwrites bytes already queued, starting at the read pointer plus nOffset, and moves
		/// neither pointer; TxAdd uses it to update a frame that is still waiting.
		/// </summary>
		void TxReplace(byte[] nBuf, int nOffset, int nSize)
		{
			int i = nTxRdPtr + nOffset;
			if (i >= 30000)
				i -= 30000;

			for (int j = 0; j < nSize; j++)
			{
				nTx[i++] = nBuf[j];
				if (i >= 30000)
					i = 0;
			}
		}

		/// <summary>
		/// Sends nCount bytes from the read pointer, in two writes when the span crosses the end.
		/// Example: read 29900 and count 300 give cnt1 = 100 from 29900 and cnt2 = 200 from 0,
		/// after which the read pointer is 200. The pointer advances even when the write fails, so
		/// those bytes are gone either way.
		/// </summary>
		void PortTx(int nCount)
		{
			if (nTxRdPtr + nCount < 30000)
			{
				if (bPortSerial)
				{
					try
					{
						portSerial.Write(nTx, nTxRdPtr, nCount);
					}
					catch
					{
						PortSerialProblem();
					}
				}
				else
				{
					try
					{
						portSocket.Send(nTx, nTxRdPtr, nCount, SocketFlags.None);
					}
					catch
					{
						parent.WndStatus(nDev, "TCP Send Error");
					}
				}
			}
			else
			{
				int cnt1 = 30000 - nTxRdPtr;
				int cnt2 = nCount - cnt1;

				if (bPortSerial)
				{
					try
					{
						if (cnt1 > 0)
							portSerial.Write(nTx, nTxRdPtr, cnt1);
						if (cnt2 > 0)
							portSerial.Write(nTx, 0, cnt2);
					}
					catch
					{
						PortSerialProblem();
					}
				}
				else
				{
					try
					{
						if (cnt1 > 0)
							portSocket.Send(nTx, nTxRdPtr, cnt1, SocketFlags.None);
						if (cnt2 > 0)
							portSocket.Send(nTx, 0, cnt2, SocketFlags.None);
					}
					catch
					{
						parent.WndStatus(nDev, "TCP Send Error");
					}
				}
			}

			nTxRdPtr += nCount;
			if (nTxRdPtr >= 30000)
				nTxRdPtr -= 30000;
		}

		/// <summary>
		/// On serial, code page 28591 (Latin-1) turns each character below 256 into one byte. The
		/// socket path casts each char into a 1000-byte buffer, so the string must stay under 1000
		/// characters; the callers pass three.
		/// </summary>
		void PortTx(string str)
		{
			if (bPortSerial)
			{
				try
				{
					portSerial.Write(System.Text.Encoding.GetEncoding(28591).GetBytes(str), 0, str.Length);
				}
				catch
				{
					PortSerialProblem();
				}
			}
			else
			{
				int i;
				byte[] buf = new byte[1000];

				for (i = 0; i < str.Length; i++)
					buf[i] = (byte)str[i];
				try
				{
					portSocket.Send(buf, i, SocketFlags.None);
				}
				catch
				{
					parent.WndStatus(nDev, "TCP Send Error");
				}
			}
		}

		/// <summary>
		/// Queues a frame only while bConnect is set; otherwise the frame is dropped. Before
		/// appending, it scans the queue for a waiting frame of the same length (from its last byte
		/// 1 to a byte 2) whose byte at offset 4 is not 37, and overwrites that frame in place if
		/// it matches. Matching compares only bytes outside value fields. A marker byte in 16–31
		/// turns comparison off, and a marker below 16 turns it back on. Repeated updates that
		/// differ only in their values therefore collapse into one queued frame.
		/// </summary>
		public void TxAdd(byte[] nTxBuf, int nSize)
		{
			int i, j, k;
			int ptr = 0;
			bool bForce = true;

			if (bConnect)
			{

				for (i = 0; i++ < TxCount(); )
				{
					if (TxPeek(i) == 1)
						ptr = i;
					if (TxPeek(i) == 2 && i - ptr + 1 == nSize && TxPeek(ptr + 4) != 37)
					{
						bool bMatch = true;
						for (j = 0; j < nSize; j++)
						{
							k = nTxBuf[j];
							if (k < 32 && k != 16)
								bForce = true;
							if (k >= 16 && k <= 31)
								bForce = false;

							if (bForce && k != TxPeek(ptr + j))
								bMatch = false;
						}
						if (bMatch)
						{
							TxReplace(nTxBuf, ptr, nSize);
							return;
						}
					}
				}

				Tx(nTxBuf, 0, nSize);
			}
		}

		void WndStatus(string str)
		{
			parent.WndStatus(nDev, str);
		}

		/// <summary>
		/// Slides over the receive ring one byte at a time, discarding bytes until strRx matches at
		/// the read pointer; it then consumes the match and returns true. Example: with the ring
		/// holding 5,2,2 and the pattern two bytes of 2, the 5 is eaten and then both 2s. If fewer
		/// bytes remain than the pattern length, it returns false with the non-matching prefix
		/// already discarded. An empty pattern returns true at once and consumes nothing.
		/// </summary>
		bool RxControl(string strRx)
		{
			int i, j;
			string str;

			for (j = RxCount(); j >= strRx.Length; j = RxCount())
			{
				for (i = 0, str = ""; i < strRx.Length; i++)
					str += (char)RxPeek(i);
				if (str == strRx)
				{
					RxEat(strRx.Length);
					return true;
				}
				RxEat(1);
			}

			return false;
		}

		/// <summary>
		/// Unless forced, runs only when bUpSyncRequired is set. It blocks the device view until
		/// the "%SU0" reply in OnTimer0 unblocks it.
		/// </summary>
		public void UpSync(bool bForce)
		{
			if (!bForce && !bUpSyncRequired)
				return;

			parent.Block(nDev, true);
			bBlock = true;
			parent.Send(false, "%SU0", nDev, -1, -1, -1, -1, -1);

			parent.WndStatus(nDev, "Connecting Device to retrieve current data...");
			bUpSyncRequired = false;
		}

		/// <summary>
		/// The last Send argument is 1 to start and 0 to stop. Only starting blocks the view, and a
		/// "%SD0" reply with value 0 releases it.
		/// </summary>
		public void DownSync(bool bOn)
		{
			if (bOn)
			{
				parent.Block(nDev, true);
				bBlock = true;
				parent.Send(true, "%SD0", nDev, -1, -1, -1, -1, 1);
				parent.WndStatus(nDev, "Down Sync in progress");
			}
			else
				parent.Send(true, "%SD0", nDev, -1, -1, -1, -1, 0);
		}

		/// <summary>
		/// The folder is the path up to and including the last separator. A path with no separator
		/// is rejected. Otherwise timer1 runs the upload at 100 ms per tick.
		/// </summary>
		public void Upload(string strFile)
		{
			int nIndex = strFile.LastIndexOf(Path.DirectorySeparatorChar);
			if (nIndex >= 0)
			{
				strPackedDataFile = strFile;
				strUploadFolder = sys.SubString(strFile, 0, nIndex + 1);
				parent.Block(nDev, true);
				bUpload = true;
				nLoadProg = 0;
				ModeSet(1, 0, 0);
				timer1.Interval = 100;
				timer1.Start();
			}
			else
			{
				// Folder error
				DlgMsgBox MsgBox = new DlgMsgBox("Folder Error", "Error", Color.Red, 0);
				MsgBox.ShowDialog();
			}
		}

		/// <summary>
		/// Shared exit for upload success and failure: restores the view, clears the flags and
		/// stops timer1.
		/// </summary>
		void UploadEnd(bool bFlag)
		{
			parent.ProgRecall(nDev, 0);
			parent.Block(nDev, false);
			bBlock = false;
			bUpload = false;
			if (bFlag)
			{
				WndStatus("Upload Successful");
				DlgMsgBox MsgBox = new DlgMsgBox("Upload Successful", "Message", Color.Blue, 0);
				MsgBox.ShowDialog();
			}
			else
			{
				WndStatus("Upload Failed");
				DlgMsgBox MsgBox = new DlgMsgBox("Upload Failed", "Error", Color.Red, 0);
				MsgBox.ShowDialog();
			}

			timer1.Stop();
		}

		/// <summary>
		/// timer1 runs at 1000 ms here, so ModeSet seconds equal ticks (120 s gives 120 ticks).
		/// </summary>
		public void Download(string strFile)
		{
			parent.Block(nDev, true);
			bBlock = true;
			bDownload = true;
			nLoadProg = 0;
			ModeSet(1, 0, 0);
			strPackedDataFile = strFile;
			timer1.Interval = 1000;
			timer1.Start();
		}

		/// <summary>
		/// Sends all current data, then the 12-character preset name from doc padded with spaces,
		/// and then the store command for slot nProg. The "%PS0" reply sets bDownloadPass while
		/// bDownload is true.
		/// </summary>
		public void DownloadProc(int nProg)
		{
			char c;
			parent.SendAll(nDev, false);
			parent.SendClear();
			for (int j = 0; j < 12; j++)
			{
				if (j < doc.strDownloadPresetFileName.Length)
					c = doc.strDownloadPresetFileName[j];
				else
					c = ' ';
				parent.ProgName(nDev, j, sys.CharEncode(c));
				parent.SendAdd("%PN0", 0, 0, j, 0, sys.CharEncode(c));
			}
			parent.Send(nDev, true);
			parent.Send(true, "%PS0", nDev, -1, -1, -1, -1, nProg);
		}

		/// <summary>
		/// Shared exit for download success and failure, mirroring UploadEnd.
		/// </summary>
		void DownloadEnd(bool bFlag)
		{
			parent.ProgRecall(nDev, 0);
			parent.Block(nDev, false);
			bBlock = false;
			bDownload = false;
			if (bFlag)
			{
				WndStatus("Download Successful");
				DlgMsgBox MsgBox = new DlgMsgBox("Download Successful", "Message", Color.Blue, 0);
				MsgBox.ShowDialog();
			}
			else
			{
				WndStatus("Download Failed");
				DlgMsgBox MsgBox = new DlgMsgBox("Download Failed", "Error", Color.Red, 0);
				MsgBox.ShowDialog();
			}
			timer1.Stop();

		}

		/// <summary>
		/// Loads the image into nFile after filling nFile with 'F' bytes, so a short file is
		/// padded. The file must not be longer than nFileSize. The device ID comes from two hex
		/// characters at nDevIDAdr. ModeSet(0, 0, 0) starts the upgrade machine in OnTimer0, so
		/// timer0 must already be running.
		/// </summary>
		public void Upgrade(string strFile)
		{
			long i;
			byte[] buf = new byte[2];
			long nFileCtr;
			TxClr();

			parent.Send(true, "%RS0", nDev, -1, -1, -1, -1, 95);
			bUpgrade = true;
			parent.WndDevOpen(0, true); // Status window must be at device 0
			parent.Block(0, true);

			using (FileStream fsIn = File.Open(strFile, FileMode.Open, FileAccess.Read, FileShare.None))
			{
				nFileCtr = 0;
				for (i = 0; i < nFileSize; i++)
					nFile[i] = (byte)'F';
				while (fsIn.Read(buf, 0, 1) > 0)
					nFile[nFileCtr++] = buf[0];
				fsIn.Seek(nDevIDAdr, SeekOrigin.Begin);
				fsIn.Read(buf, 0, 2);
				nDevID = sys.HexToNum((char)buf[0], (char)buf[1]);
			}

			ModeSet(0, 0, 0);
		}

		/// <summary>
		/// Stops both timers and clears both rings; this method does not restart timer0.
		/// </summary>
		void UpgradeEnd(bool bFlag)
		{
			timer0.Stop();
			timer1.Stop();
			if (bFlag)
			{
				WndStatus("Upgrade Successful. Please turn Device OFF then ON.");
				DlgMsgBox MsgBox = new DlgMsgBox("Upgrade Successful. Please turn Device OFF then ON for normal operation.", "Message", Color.Blue, 0);
				MsgBox.ShowDialog();
			}
			else
			{
				WndStatus("Upgrade Failed. Please try again.");
				DlgMsgBox MsgBox = new DlgMsgBox("Upgrade Failed. Please try again.", "Error", Color.Red, 0);
				MsgBox.ShowDialog();
			}
			parent.RestartMsgBox();
			TxClr();
			RxClr();
			bUpgrade = false;
			parent.Block(0, false);
		}

		/// <summary>
		/// Converts seconds into ticks of the chosen timer. Example: 2 s on timer0 (50 ms) gives 40
		/// ticks, and 10 s on timer1 (100 ms) gives 100. A value of 0 makes a step that tests
		/// nModeTime == 0 time out on its first check.
		/// </summary>
		void ModeSet(int nTimer, int _nMode, int nSec)
		{
			nMode[nTimer] = _nMode;
			if (nTimer == 0)
				nModeTime[0] = nSec * 1000 / timer0.Interval;
			else
				nModeTime[1] = nSec * 1000 / timer1.Interval;
		}

		void OnTimer0(object sender, EventArgs e)
		{
			int i, j, k, l, m, n;
			byte c;
			byte[] num = new byte[nFileBlockSize];
			string str;
			int nValue, nType, nUnit2, nUnit3;
			bool bForce = false;
			// Ticks per second, 20 at the 50 ms interval; all timeouts below scale from it.
			int nTimer = 1000 / timer0.Interval;

			// Check connection
			if (!bPortSerial)
			{
				// While the socket is down, the method retries every 2 s (nTimer * 2 ticks) and
				// skips all other work.
				if (!portSocket.Connected)
				{
					bConnect = false;
					if (nTimerSocketRetry < nTimer * 2)
					{
						nTimerSocketRetry++;
						return;
					}
					else
					{
						nTimerSocketRetry = 0;
						SocketConnect();
					}
					return;
				}
				else
					bConnect = true;
			}

			if (!bConnect)
				return;

			if (nModeTime[0] > 0)
				nModeTime[0]--;
			PortRx();

			// The modes are tested in sequence within one tick, so a mode set by one block can run
			// in the next block on the same tick.
			if (bUpgrade)
			{
				// Optional
				if (nMode[0] == 0)
				{
					WndStatus("Upgrade in progress");
					PortTx(TxCount());
					RxClr();
					nBlock = 0;
					ModeSet(0, 1, 2);
				}

				// Optional
				if (nMode[0] == 1)
				{
					// If no reply arrives within 2 s, the user is asked to cycle power, and mode 2
					// waits another 15 s for the same reply.
					if (nModeTime[0] == 0)
					{
						WndStatus("Please cycle power OFF then ON");
						ModeSet(0, 2, 15);
					}
					else if (RxControl("\u0002\u0002"))
					{
						// Answers with byte 2, the device ID as a char and byte 3, then waits up
						// to 4 s.
						str = "\u0002";
						str += (char)nDevID;
						str += "\u0003";
						PortTx(str);
						ModeSet(0, 3, 4);
					}
				}

				if (nMode[0] == 2)
				{
					if (nModeTime[0] == 0)
					{
						UpgradeEnd(false);
					}
					else if (RxControl("\u0002\u0002"))
					{
						str = "\u0002";
						str += (char)nDevID;
						str += "\u0003";
						PortTx(str);
						ModeSet(0, 3, 4);
					}
				}

				if (nMode[0] == 3)
				{
					// Because RxControl("") returns true at once, mode 3 passes on the tick it is
					// entered.
					if (nModeTime[0] == 0)
						UpgradeEnd(false);
					else if (RxControl(""))
						ModeSet(0, 4, 0);
				}

				// Progress is nBlock * 100 / 128; block 64 shows 50%.
				if (nMode[0] == 4)
				{
					str = "Upgrading " + sys.NumToStr(nBlock * 100 / nBlockMax) + "%";
					WndStatus(str);
					RxClr();
					for (i = 0; i < nFileBlockSize; i++)
						num[i] = nFile[nBlock * nFileBlockSize + i];
					Tx(num, 0, nFileBlockSize);
					PortTx(nFileBlockSize);
					ModeSet(0, 5, 6);
				}

				if (nMode[0] == 5)
				{
					if (nModeTime[0] == 0)
					{
						UpgradeEnd(false);
						return;
					}
					// This also passes immediately, so after mode 3 one block goes out per tick
					// until all 128 are sent.
					if (RxControl(""))
					{
						if (++nBlock < nBlockMax)
							ModeSet(0, 4, 0);
						else
							UpgradeEnd(true);
					}
				}
			}
			else
			{
				// Capped at 10 s of ticks so the comparisons below cannot overflow.
				if (nTimerCtr < nTimer * 10)
					nTimerCtr++;
				// When a sent frame has gone unanswered and no frame has arrived for 10 s (200
				// ticks), the link is marked in error, an up sync is requested and all meter
				// values are zeroed.
				if (!bCommActive)
				{
					if (++nTimerLinkCtr >= nTimer * 10)
					{
						nTimerLinkCtr = 0;
						bCommError = true;
						WndStatus("Connection Error");
						bUpSyncRequired = true;
						bBlock = false;
						for (i = 0; i < 2; i++)
							for (j = 0; j < 8; j++)
								doc.DatSet("Int_MTR0", nDev, i, j, 0, 0, false, false);
						parent.UpdateMeters();
					}
				}

				// Sends the next queued frame, up to and including its first byte 2, once the
				// previous one was answered or 2 s have passed. Queued bytes without any byte 2
				// are discarded.
				if (bCommActive || nTimerCtr >= nTimer * 2)
				{
					nTimerCtr = 0;
					for (i = 0; i < TxCount(); i++)
						if (TxPeek(i) == 2)
						{
							PortTx(i + 1);
							bCommActive = false;
							bForce = true;
							break;
						}

					if (i != 0 && !bForce)
						TxClr();

					if (!bForce)
						if (!bBlock && !bDownload && !bUpload)
							parent.ReadMeter(nDev);
					// nTimerCtr was just reset, so a sent frame always resets nMeterCtr; otherwise
					// another meter read is requested once nMeterCtr passes nTimer / 10 (2 ticks
					// at 50 ms).
					if (bForce && nTimerCtr < nTimer * 2)
						nMeterCtr = 0;
					else if (nMeterCtr++ > nTimer / 10) // Meter read must be separated from PC comm using nMeterCtr because two read message are transmitted at a time so we have to distinguish the two command's response.
					{
						nMeterCtr = 0;
						if (!bBlock && !bDownload && !bUpload)
							parent.ReadMeter(nDev);
					}
				}

				// Handles at most 10 received frames per tick.
				for (l = 0; l < 10; l++)
				{
					if (RxCount() <= 0)
						break;

					str = "";
					nUnit3 = nUnit2 = nType = nValue = m = 0;

					// Look for STX - end
					for (i = 0; i < RxCount(); i++)
						if (RxPeek(i) == 2)
						{
							nTimerLinkCtr = 0;
							if (bCommError)
							{
								bCommError = false;
								WndStatus("Connection OK");
							}
							// m is the frame length including its end byte. Fields are parsed only
							// when the frame starts with byte 1 at the read pointer, but the first
							// m bytes are consumed in every case.
							m = i + 1;
							if (RxPeek(0) == 1)
							{
								// Check Sum Ok?
								for (i = 0, c = 0; i < m - 2; i++)
									c += RxPeek(i);
								if (sys.ConvNumToAsc(c, 0) == RxPeek(m - 2))
								{
									num[0] = RxPeek(2);

									// Data needs to be write into document
									for (k = 3; k < m; )
									{
										n = RxPeek(k++);
										if (n >= 3 && n < 8) // Unit0
										{
											j = n - 3 + 4;
											for (i = 0, str = ""; i < j; i++)
												str += (char)RxPeek(k++);
										}
										else if (n == 9) // Type
										{
											num[0] = RxPeek(k++);
											nType = sys.ConvAscToNum(num, 0, 1);
										}
										else if (n == 10) // Unit2
										{
											num[0] = RxPeek(k++);
											nUnit2 = sys.ConvAscToNum(num, 0, 1);
										}
										else if (n == 11) // Unit3
										{
											num[0] = RxPeek(k++);
											nUnit3 = sys.ConvAscToNum(num, 0, 1);
										}
										else if (n == 12) // Unit4
										{
											num[0] = RxPeek(k++);
											sys.ConvAscToNum(num, 0, 1); // Unit4, ignored
										}
										else if (n >= 16 && n < 31) // Digit option
										{
											j = n - 16 + 1;
											for (i = 0; i < j; i++)
												num[i] = RxPeek(k++);
											nValue = sys.ConvAscToNum(num, 0, j);
										}
										else if (n == 31) // Integer Data
										{
											if (str == "%NV0")
											{
												// Example of the replace: "ABC" with nUnit3 1 and
												// value 'X' becomes "AXBC" after Insert and "AXC"
												// after Remove. Writing past the end only appends,
												// which is how an empty register grows.
												strDevVerReg = strDevVerReg.Insert(nUnit3, Convert.ToString((char)nValue));
												if (nUnit3 < (strDevVerReg.Length - 1))
													strDevVerReg = strDevVerReg.Remove(nUnit3 + 1, 1);
											}
											else if (str == "%MP0")
											{
												if (nValue != 0)
													doc.bDevMicEnable[nDev, nUnit3] = true;
												else
													doc.bDevMicEnable[nDev, nUnit3] = false;
											}
											else if (str == "%PH0")
											{
												if (nValue != 0)
													doc.bDevMicPhantom[nDev, nUnit3] = true;
												else
													doc.bDevMicPhantom[nDev, nUnit3] = false;
											}
											else if (str == "%bM0")
											{
												if (nValue == 0)
													doc.bDevMicExist[nDev] = false;
												else
													doc.bDevMicExist[nDev] = true;
											}
											else if (str == "%NP0")
											{
												strDevProductNameReg = strDevProductNameReg.Insert(nUnit3, Convert.ToString(Convert.ToChar(nValue)));
												if (nUnit3 < (strDevProductNameReg.Length - 1))
													strDevProductNameReg = strDevProductNameReg.Remove(nUnit3 + 1, 1);
											}
											else if (str == "%EN0")
											{
												// nUnit3 0–3 fill the IP, 4–7 the gateway and 8–11
												// the subnet (9 maps to subnet[1]); 12 and above are
												// ignored.
												if (nUnit3 < 4)
													doc.nDevIP[nUnit3] = nValue;
												else if (nUnit3 < 8)
													doc.nDevGateway[nUnit3 - 4] = nValue;
												else if (nUnit3 < 12)
													doc.nDevSubnet[nUnit3 - 8] = nValue;
											}
											else if (str == "%nN0")
											{
												if (nUnit3 == 0)
													doc.nDevNetworkID = nValue;
											}
											else if (str == "%ND0")
											{
												strDevNameReg = strDevNameReg.Insert(nUnit3, Convert.ToString(sys.CharDecode(nValue)));
												if (nUnit3 < (strDevNameReg.Length - 1))
													strDevNameReg = strDevNameReg.Remove(nUnit3 + 1, 1);
											}
											else if (str == "%PN0")
											{
												strProgNameReg = strProgNameReg.Insert(nUnit3, Convert.ToString(sys.CharDecode(nValue)));
												if (nUnit3 < (strProgNameReg.Length - 1))
													strProgNameReg = strProgNameReg.Remove(nUnit3 + 1, 1);
											}
											else if (str == "%LK0")
											{
												if (nUnit3 < 18)
													doc.nDevLock[nDev, nUnit3] = nValue;
											}
											else if (str == "%LP0")
											{
												strLockPasswordReg = strLockPasswordReg.Insert(nUnit3, Convert.ToString(sys.CharDecode(nValue)));
												if (nUnit3 < (strLockPasswordReg.Length - 1))
													strLockPasswordReg = strLockPasswordReg.Remove(nUnit3 + 1, 1);
											}
											else if (str == "%nS0")
											{
												if (nValue <= 1)
													doc.nDevSampling[nDev] = nValue;
											}
											else if (str == "%PO0")
											{
												doc.nDevOemProgNum[nDev] = nValue;
											}
											else if (str == "%Pn0")
											{
												doc.nProgNum[nDev] = nValue;
											}
											else if (str == "%Pb0")
											{
												if (nValue > 0)
													doc.bProgModified[nDev] = true;
												else
													doc.bProgModified[nDev] = false;
											}
											else if (str == "%TP0")
											{
												// Each of the four values is written to two adjacent
												// units of type 1; nUnit3 2 sets units 4 and 5.
												if (nUnit3 < 4)
												{
													nType = 1;
													nUnit2 = nUnit3 * 2;
													nUnit3 = 0;
													doc.DatSet("Int_XTP0", nDev, nType, nUnit2, nUnit3, nValue, false, false);
													doc.DatSet("Int_XTP0", nDev, nType, nUnit2 + 1, nUnit3, nValue, false, false);
												}
											}
											else
												doc.DatSet(datInfo.GetTitleFromMod(str), nDev, nType, nUnit2, nUnit3, nValue, false, false);
										}
										else if (n == 2) // Message code
										{
											if (str == datInfo.GetModFromTitle("Int_MTR0"))
											{
												if (!bBlock)
													parent.UpdateMeters();
											}
											else if (str == "%PS0")
											{
												if (bDownload)
													bDownloadPass = true;
												else
												{
													WndStatus("Preset Store OK");
													UpSync(true);
												}
											}
											else if (str == "%PD0")
											{
												if (nValue == 0)
												{
													bBlock = false;
													UpSync(true);
												}
											}
											else if (str == "%SD0")
											{
												if (nValue == 0)
												{
													parent.Block(nDev, false);
													bBlock = false;
													WndStatus("Down Sync OK");
												}
											}
											else if (str == "%PR0")
											{
												if (bUpload)
													bUploadPass = true;
												else
												{
													WndStatus("Preset Recall OK");
													UpSync(true);
												}
											}
											else if (str == "%SU0")
											{
												if (bUpload)
													bUploadPass = true;
												else
												{
													parent.Block(nDev, false);
													bBlock = false;
													WndStatus("Connection OK");
													doc.bProg[nDev] = true;
													doc.bUpsyncPass[nDev] = true;
													parent.WndDatUpdateAll();
												}
											}
											else if (str == "%nI0")
											{
												if (nValue <= 8)
													doc.nDevChInCount[nDev] = nValue;
											}
											else if (str == "%nO0")
											{
												if (nValue <= 8)
													doc.nDevChOutCount[nDev] = nValue;
											}
											else if (str == "%NP0")
											{
												doc.strDevProductName[nDev] = strDevProductNameReg;
												// The product is the first two characters, and the
												// company is everything from index 3 when the name
												// is longer than 3.
												doc.strProduct[nDev] = sys.SubString(strDevProductNameReg, 0, 2);
												if (strDevProductNameReg.Length > 3)
													doc.strCompany = sys.StrShrink(sys.SubString(strDevProductNameReg, 3, strDevProductNameReg.Length - 3));
											}
											else if (str == "%LP0")
											{
												doc.strDevMasterPassword = sys.StrShrink(sys.SubString(strLockPasswordReg, 0, 4));
											}
											else if (str == "%NV0")
											{
												doc.strDevVer = strDevVerReg;
												// Only a 4-character version is reformatted: a dot
												// goes after the second character and a leading '0'
												// is removed. bVersionOK is set only when the first
												// character of the result parses as 9.
												if (doc.strDevVer.Length == 4)
												{
													doc.strDevVer = doc.strDevVer.Insert(2, ".");
													if (doc.strDevVer[0] == '0')
														doc.strDevVer = sys.SubString(doc.strDevVer, 1, -1);

													if (sys.StrToInt32(sys.SubString(doc.strDevVer, 0, 1)) == 9)
														parent.bVersionOK[nDev] = true;
													else
														parent.bVersionOK[nDev] = false;
												}
											}
											else if (str == "%ND0")
											{
												doc.strDevName[nDev] = sys.StrShrink(strDevNameReg);
											}
											else if (str == "%PN0")
											{
												if (nUnit2 < 30)
													doc.strDevProgName[nDev, nUnit2] = sys.StrSpaceConv(sys.StrShrink(strProgNameReg));
											}
											else if (!bBlock)
												parent.WndDatUpdateAll();
										}
									}
								}
							}
							// Consumes the frame even if the checksum failed, and marks the link
							// active so the next queued frame may go out.
							RxEat(m);
							bCommActive = true;
							break;
						}
					// No end byte yet, so parsing waits for more bytes on a later tick.
					if (m == 0)
						return;
				}
			}
		}

		void OnTimer1(object sender, EventArgs e)
		{
			int nRet;

			if (nModeTime[1] > 0)
				nModeTime[1]--;

			// Upload sequence for each preset: recall it, wait up to 10 s for "%PR0", request an
			// up sync, wait up to 10 s for "%SU0", then save it as its own .xdat file. Modes 0 and
			// 1 return after acting, so each takes one 100 ms tick.
			if (bUpload)
			{
				if (nMode[1] == 0)
				{
					WndStatus("Upload: Initiating");
					parent.Send(true, "%PU0", nDev, -1, -1, -1, -1, 1);
					ModeSet(1, 1, 0);
					return;
				}

				if (nMode[1] == 1)
				{
					WndStatus("Upload: Recalling Preset " + sys.NumToStr(nLoadProg + 1));
					parent.Send(true, "%PR0", nDev, -1, -1, -1, -1, nLoadProg);
					bUploadPass = false;
					ModeSet(1, 2, 10);
					return;
				}
				if (nMode[1] == 2)
				{
					if (nModeTime[1] == 0)
					{
						UploadEnd(false);
						return;
					}
					if (bUploadPass)
					{
						WndStatus("Upload: UpSyncing Preset " + sys.NumToStr(nLoadProg + 1));
						bUploadPass = false;
						parent.Send(false, "%SU0", nDev, -1, -1, -1, -1, -1);
						bBlock = true;
						ModeSet(1, 3, 10);
						return;
					}
				}
				else if (nMode[1] == 3)
				{
					if (nModeTime[1] == 0)
					{
						UploadEnd(false);
						return;
					}
					if (bUploadPass)
					{
						bUploadPass = false;
						doc.XmlDatSave(nDev, strUploadFolder + Path.DirectorySeparatorChar + "Preset" + sys.NumToStr(nLoadProg + 1, 2, 0) +
							"_" + doc.strDevProgName[nDev, nLoadProg] + ".xdat", true);
						// After the 30th preset, the packed file is written and the device is told
						// the upload is over.
						if (++nLoadProg >= 30)
						{
							doc.XmlPackedDataSave(nDev, strPackedDataFile);
							parent.Send(true, "%PU0", nDev, -1, -1, -1, -1, 0);
							UploadEnd(true);
						}
						else
							ModeSet(1, 1, 0);
						return;
					}
				}
			}
			else if (bDownload)
			{
				// Mode 0 falls through into mode 1 on the same tick, and mode 1 into mode 2.
				if (nMode[1] == 0)
				{
					WndStatus("Download: Initiating");
					parent.Send(true, "%PD0", nDev, -1, -1, -1, -1, 1);
					ModeSet(1, 1, 0);
				}

				if (nMode[1] == 1)
				{
					WndStatus("Download: Downloading Preset " + sys.NumToStr(nLoadProg + 1));
					nRet = doc.XmlPackedDataOpen(nDev, strPackedDataFile, nLoadProg);
					// A return of 2 sends the preset and waits up to 120 s for "%PS0". A return of
					// 1 skips the preset by marking it passed. Any other value ends the download
					// as failed.
					if (nRet == 2)
					{
						bDownloadPass = false;
						DownloadProc(nLoadProg);
						ModeSet(1, 2, 120);
					}
					else if (nRet == 1)
					{
						bDownloadPass = true;
						ModeSet(1, 2, 2);
					}
					else
					{
						DownloadEnd(false);
					}
				}
				if (nMode[1] == 2)
				{
					if (nModeTime[1] == 0)
					{
						DownloadEnd(false);
						return;
					}
					if (bDownloadPass)
					{
						if (++nLoadProg >= 30)
						{
							parent.Send(true, "%PD0", nDev, -1, -1, -1, -1, 0);
							DownloadEnd(true);
						}
						else
							ModeSet(1, 1, 0);
					}
				}
			}
		}

		/// <summary>
		/// Closes only the serial port; the socket is left as it is.
		/// </summary>
		void OnClose(object sender, FormClosedEventArgs e)
		{
			ClosePort();
		}
	}
}
