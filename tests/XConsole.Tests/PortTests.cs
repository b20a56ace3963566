/*
 * Drives XConsole's WndFrame against an in-process Device on loopback, either over TCP directly or
 * through socat, which provides a pty serial link or a TCP relay that a test can kill. Each test
 * builds a window and then polls with Pump. Pump runs the WinForms message loop on the test
 * thread, so the window's timers and callbacks run there, and it records each status-bar change in
 * listStatus. A timer closes each DlgMsgBox and keeps its text in listMsg, so checks on reported
 * outcomes read that list. Dispose kills the socat processes, removes the pty link, disposes the
 * first port and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using XConsole;
using XDevice;
using Xunit;

public class PortTests : IDisposable
{
	List<string> listMsg = new List<string>();
	List<string> listStatus = new List<string>();
	/// <summary>
	/// A WinForms timer ticks only while messages are pumped, so message boxes are closed only
	/// inside Pump's DoEvents calls.
	/// </summary>
	System.Windows.Forms.Timer timerMsg = new System.Windows.Forms.Timer { Interval = 100 };
	WndFrame wnd;
	Device dev;
	List<Process> listSocat = new List<Process>();
	string strPty = "/dev/ttyUSB8";
	/// <summary>
	/// A Guid makes the folder unique, so tests that run side by side never share preset files or
	/// boot images.
	/// </summary>
	string strDir = Path.Combine(Path.GetTempPath(), "xconsole-" + Guid.NewGuid().ToString("N"));

	public PortTests()
	{
		Directory.CreateDirectory(strDir);
		// Closes each message box and keeps its text
		timerMsg.Tick += (s, e) =>
		{
			foreach (DlgMsgBox dlg in Application.OpenForms.OfType<DlgMsgBox>().ToList())
			{
				listMsg.Add(dlg.Controls[0].Text);
				dlg.Close();
			}
		};
		timerMsg.Start();
	}

	public void Dispose()
	{
		timerMsg.Dispose();
		listSocat.ForEach(Kill);
		File.Delete(strPty);
		// wnd stays null in tests that never build a window.
		if (wnd != null)
			wnd.port[0].Dispose();
		Directory.Delete(strDir, true);
	}

	string Status()
	{
		return wnd.Controls.OfType<StatusStrip>().First().Items[0].Text;
	}

	bool Pump(Func<bool> cond, int nSec)
	{
		// Sleeps 10 ms a turn until cond holds or nSec pass; Pump(() => false, n) is used as a
		// plain wait that keeps the window running.
		for (DateTime end = DateTime.Now.AddSeconds(nSec); !cond() && DateTime.Now < end; Thread.Sleep(10))
		{
			Application.DoEvents();
			if (wnd != null && listStatus.LastOrDefault() != Status())
				listStatus.Add(Status());
		}
		// cond is checked once more, so a condition met just as time runs out still passes.
		return cond();
	}

	void StartDevice()
	{
		// Port 0 lets the system pick a free port, and Device reads the real one back into nPort;
		// the thread is background because Run never returns.
		dev = new Device(0, Path.Combine(strDir, "image.bin"));
		new Thread(dev.Run) { IsBackground = true }.Start();
	}

	void Connect(params string[] args)
	{
		if (dev == null)
			StartDevice();
		wnd = new WndFrame(args.Length > 0 ? args : new[] { "127.0.0.1", "" + dev.nPort });
		// Up sync must pass and the status must read Connection OK within 20 seconds.
		Assert.True(Pump(() => wnd.doc.bUpsyncPass[0] && Status() == "Connection OK", 20));
	}

	// socat joins the device to a pty linked as strPty, or to a TCP port of its own that the test can cut
	void Socat(string strFrom)
	{
		// The first socat address is the given side, and the second is a TCP connection to the
		// device.
		listSocat.Add(Process.Start("socat", strFrom + " tcp:127.0.0.1:" + dev.nPort));
	}

	static void Kill(Process socat)
	{
		if (!socat.HasExited)
			socat.Kill();
		// Waiting for exit frees the pty or the listening port before the next step reuses it.
		socat.WaitForExit();
	}

	void ConnectSerial()
	{
		StartDevice();
		// A stale link is removed first, so File.Exists below only sees the one this socat makes.
		File.Delete(strPty);
		Socat("pty,raw,echo=0,link=" + strPty);
		Assert.True(Pump(() => File.Exists(strPty), 10));
		Connect(strPty, "115200");
	}

	void Menu(string strItem)
	{
		((ToolStripMenuItem)wnd.MainMenuStrip.Items[0]).DropDownItems.Cast<ToolStripItem>().First(item => item.Text == strItem).PerformClick();
	}

	int Meter(int nType, int nCh)
	{
		return wnd.doc.DatGet("Int_MTR0", 0, nType, nCh, 0);
	}

	[Fact]
	public void UpSyncOverTcpReadsTheDevice()
	{
		Connect();
		Doc doc = wnd.doc;
		// Traced from Device's initial state: product "XP-ACME", version "0902", and the fifth
		// program name "Prog05".
		Assert.Equal(new[] { "XP", "ACME", "9.02", "Stage Left", "Prog05" }, new[] { doc.strProduct[0], doc.strCompany, doc.strDevVer, doc.strDevName[0], doc.strDevProgName[0, 4] });
		Assert.True(wnd.bVersionOK[0]);
		Assert.True(doc.bDevMicEnable[0, 3] && !doc.bDevMicEnable[0, 4]);
		Assert.Equal(new[] { 127, 0, 0, 1 }, doc.nDevIP);
		// Preset 0 is recalled at start and holds 40 + p + c, so unit 3 gives 40 + 0 + 3 = 43.
		Assert.Equal(43, doc.DatGet("Int_XTP0", 0, 1, 3, 0));

		dev.strName = "Stage Right";
		Menu("Up Sync");
		Assert.True(Pump(() => doc.strDevName[0] == "Stage Right", 10));
	}

	[Fact]
	public void MetersFollowTheDeviceAndDropOnConnectionError()
	{
		Connect();
		dev.mapSet["%MP0 0 0 2"] = 0;
		// With mic 2 off, both of its meters read 0; channel 1 output is input * 41 / 100, because
		// its XTP0 level is 40 + 0 + 1.
		Assert.True(Pump(() => Meter(0, 2) == 0 && Meter(1, 2) == 0 && Meter(0, 1) > 0 && Meter(1, 1) == Meter(0, 1) * 41 / 100, 10));

		// While paused, Serve reads but answers nothing, so the window must report Connection
		// Error; the new name proves that the later reconnect reads the device again.
		dev.bPause = true;
		dev.strName = "Paused";
		Assert.True(Pump(() => Status() == "Connection Error", 30));
		// All 16 meters, both types for 8 channels, must drop to 0.
		Assert.True(Enumerable.Range(0, 16).All(i => Meter(i / 8, i % 8) == 0));
		dev.bPause = false;
		Assert.True(Pump(() => wnd.doc.strDevName[0] == "Paused" && Status() == "Connection OK", 20));
	}

	[Fact]
	public void FrameRules()
	{
		Sys sys = new Sys();
		// 70000 = 17*4096 + 5*64 + 48, which gives bytes 49, 37 and 80; three digits hold values
		// below 64^3.
		byte[] nNum = { sys.ConvNumToAsc(70000, 2), sys.ConvNumToAsc(70000, 1), sys.ConvNumToAsc(70000, 0) };
		Assert.True(nNum.All(b => b >= 32));
		Assert.Equal(70000, sys.ConvAscToNum(nNum, 0, 3));
		Assert.Equal("aZ~ 0", new string("aZ~ 0".Select(c => sys.CharDecode(sys.CharEncode(c))).ToArray()));
		// A length of -1 takes the rest of the string; "Prog 01  " is trimmed and its space
		// becomes '_'; 0x5A is 90.
		Assert.Equal(new[] { "05", "9.02", "Prog_01", "5A" }, new[] { sys.NumToStr(5, 2, 0), sys.SubString("09.02", 1, -1), sys.StrSpaceConv(sys.StrShrink("Prog 01  ")), sys.HexToNum('5', 'A').ToString("X") });

		// TxAdd merges a repeated data write, never a command
		wnd = new WndFrame(new string[0]);
		Port port = wnd.port[0];
		MethodInfo txCount = typeof(Port).GetMethod("TxCount", BindingFlags.NonPublic | BindingFlags.Instance);
		Func<int> count = () => (int)txCount.Invoke(port, null);
		port.bConnect = true;
		wnd.Send(true, "XTP0", 0, 1, 2, 0, -1, 50);
		int nFrame = count();
		wnd.Send(true, "XTP0", 0, 1, 2, 0, -1, 51);
		// A second write to the same address with a new value leaves the count unchanged.
		Assert.Equal(nFrame, count());
		wnd.Send(true, "XTP0", 0, 1, 3, 0, -1, 51);
		// Another unit is another address, so a second frame of the same size is added.
		Assert.Equal(2 * nFrame, count());
		wnd.ProgRecall(0, 1);
		int nCommand = count() - 2 * nFrame;
		wnd.ProgRecall(0, 1);
		// A recall sent twice counts twice, because commands are not merged.
		Assert.Equal(2 * nFrame + 2 * nCommand, count());
	}

	[Fact]
	public async System.Threading.Tasks.Task FrameWithWrongChecksumIsIgnored()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		// The test itself plays the device on a free port.
		wnd = new WndFrame(new[] { "127.0.0.1", "" + ((IPEndPoint)listener.LocalEndpoint).Port });
		var accept = listener.AcceptSocketAsync();
		Assert.True(Pump(() => accept.IsCompleted, 10));
		Socket socket = await accept;
		foreach (var frame in new[] { Tuple.Create("%nI0", 1), Tuple.Create("%nO0", 0) })
		{
			// SOH, two header bytes, code length minus 1 and then the code; field byte 16 means a
			// one-digit value, and 37 is 5.
			List<byte> listBuf = new List<byte> { 1, 32, 32, 3 };
			listBuf.AddRange(frame.Item1.Select(c => (byte)c));
			listBuf.AddRange(new byte[] { 16, 32 + 5 });
			// The checksum is the low six bits of the byte sum plus 32; adding 1 spoils the %nI0
			// frame only.
			listBuf.Add((byte)(new Sys().ConvNumToAsc(listBuf.Sum(b => b), 0) + frame.Item2));
			listBuf.Add(2);
			socket.Send(listBuf.ToArray());
		}
		// Only %nO0 with 5 is taken, so the in-count keeps 0.
		Assert.True(Pump(() => wnd.doc.nDevChOutCount[0] == 5, 10));
		Assert.Equal(0, wnd.doc.nDevChInCount[0]);
		socket.Close();
		listener.Stop();
	}

	[Fact]
	public void UpSyncOverSerialPty()
	{
		ConnectSerial();
		Assert.Equal("Stage Left", wnd.doc.strDevName[0]);
	}

	// The link comes back: the device is read twice, so that the up sync that it may require lies between
	void LinkBack(string strPort)
	{
		Socat("tcp-listen:" + strPort + ",reuseaddr");
		int nLevel = dev.nLevel[0];
		Assert.True(Pump(() => (dev.nLevel[0] - nLevel + 64) % 64 >= 2, 30));
	}

	[Fact]
	public void TcpLinkComesBackAfterAFailedConnectOrALostLink()
	{
		StartDevice();
		// The test takes a free port and releases it, so the first connect is refused until socat
		// listens there.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		string strPort = "" + ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		wnd = new WndFrame(new[] { "127.0.0.1", strPort });
		Assert.True(Pump(() => Status() == "TCP Connect CallBack Error", 10));
		LinkBack(strPort);

		// An up sync whose answer the lost link takes gives the device back at the Connection Error
		dev.bPause = true;
		Menu("Up Sync");
		// This gives the window a second to send the up sync before the relay carrying it is
		// killed.
		Pump(() => false, 1);
		Kill(listSocat.Last());
		dev.bPause = false;
		LinkBack(strPort);

		// An upload or a download that ends while the link is lost gives it back at once, with no Connection Error
		wnd.port[0].Upload(Path.Combine(strDir, "packed.xpd"));
		// The upload is cut while it is recalling preset 3.
		Assert.True(Pump(() => Status() == "Upload: Recalling Preset 3", 20));
		Kill(listSocat.Last());
		// Two writes find the link lost before the upload ends
		wnd.Send(true, "XTP0", 0, 1, 0, 0, -1, 1);
		wnd.Send(true, "XTP0", 0, 1, 1, 0, -1, 1);
		Assert.True(Pump(() => listMsg.Contains("Upload Failed"), 20));
		int nStatus = listStatus.Count;
		LinkBack(strPort);
		Assert.DoesNotContain("Connection Error", listStatus.Skip(nStatus));

		Kill(listSocat.Last());
		Assert.True(Pump(() => !wnd.port[0].bConnect, 20));
		// The link is already down, so the missing file is what fails the download.
		wnd.port[0].Download(Path.Combine(strDir, "missing.xpd"));
		Assert.True(Pump(() => listMsg.Contains("Download Failed"), 10));
		nStatus = listStatus.Count;
		LinkBack(strPort);
		Assert.DoesNotContain("Connection Error", listStatus.Skip(nStatus));
	}

	[Fact]
	public void MissingSerialPortIsReported()
	{
		// No COM9 exists on the test host, so exactly one message is expected and the port stays
		// disconnected.
		wnd = new WndFrame(new[] { "COM9", "115200" });
		Assert.Equal(new[] { "Serial Port cannot be opened: COM9" }, listMsg);
		Assert.False(wnd.port[0].bConnect);
	}

	[Fact]
	public void UploadWritesPresetsAndDownloadStoresThemInTheDevice()
	{
		Connect();
		string strPacked = Path.Combine(strDir, "packed.xpd");
		// A changed value in preset 5 shows that the upload reads each stored preset.
		dev.mapPreset[4]["XTP0 1 0 0"] = 7;
		wnd.port[0].Upload(strPacked);
		Assert.True(Pump(() => listMsg.Contains("Upload Successful"), 90));
		for (int p = 0; p < 30; p++)
			Assert.True(File.Exists(Path.Combine(strDir, "Preset" + (p + 1).ToString("00") + "_Prog" + (p + 1).ToString("00") + ".xdat")));
		Assert.Contains("Value=\"7\"", File.ReadAllText(Path.Combine(strDir, "Preset05_Prog05.xdat")));

		XElement xPacked = XElement.Load(strPacked);
		// The preset with Prog 2 lands in dev index 2; its first Dat with Unit2 1 becomes 33, and
		// preset 4 must stay 7.
		XElement xPreset = xPacked.Elements("Preset").Single(x => (int)x.Attribute("Prog") == 2);
		xPreset.SetAttributeValue("Name", "Vocals");
		xPreset.Elements("Dat").First(x => (int)x.Attribute("Unit2") == 1).SetAttributeValue("Value", 33);
		xPacked.Save(strPacked);
		Assert.True(Pump(() => Status() == "Connection OK", 10));
		wnd.port[0].Download(strPacked);
		Assert.True(Pump(() => listMsg.Contains("Download Successful"), 120));
		Assert.Equal("Vocals", dev.strProgName[2]);
		Assert.Equal(33, dev.mapPreset[2]["XTP0 1 1 0"]);
		Assert.Equal(7, dev.mapPreset[4]["XTP0 1 0 0"]);

		// The status must still read Connection OK three seconds after the download.
		Pump(() => false, 3);
		Assert.Equal("Connection OK", Status());
		wnd.port[0].Upload(strPacked);
		Assert.True(Pump(() => listMsg.Count(s => s == "Upload Successful") == 2, 90));
		// The new name "Vocals" now appears in the upload's file name.
		Assert.Contains("Value=\"33\"", File.ReadAllText(Path.Combine(strDir, "Preset03_Vocals.xdat")));
	}

	[Fact]
	public void PresetJobsReportBadFiles()
	{
		Connect();
		wnd.port[0].Download(Path.Combine(strDir, "missing.xpd"));
		Assert.True(Pump(() => listMsg.Contains("Download Failed"), 10));
		wnd.port[0].Upload("packed.xpd");
		// No Pump is needed: a relative folder is reported at once, as the last message.
		Assert.Equal("Folder Error", listMsg.Last());
	}

	[Fact]
	public void DownSyncSendsTheDocumentToTheDevice()
	{
		Connect();
		wnd.doc.DatSet("Int_XTP0", 0, 1, 6, 0, 9, false, false);
		Menu("Down Sync");
		Assert.True(Pump(() => Status() == "Down Sync OK", 10));
		Assert.Equal(9, dev.mapDat["XTP0 1 6 0"]);
	}

	[Theory]
	[InlineData(false, "5A")]
	[InlineData(true, "A5")]
	public void UpgradeSendsTheImageToTheBootLoader(bool bSerial, string strID)
	{
		if (bSerial)
			ConnectSerial();
		else
			Connect();
		// A 512 KiB image from a seeded Random is used; its last two bytes carry the device ID as
		// two hex characters.
		byte[] nImage = new byte[524288];
		new Random(5).NextBytes(nImage);
		nImage[524286] = (byte)strID[0];
		nImage[524287] = (byte)strID[1];
		File.WriteAllBytes(Path.Combine(strDir, "fw.bin"), nImage);
		wnd.port[0].Upgrade(Path.Combine(strDir, "fw.bin"));
		Assert.True(Pump(() => listMsg.Contains("Upgrade Successful. Please turn Device OFF then ON for normal operation."), 60));
		Assert.Contains("Upgrading 50%", listStatus);
		Assert.Equal("Upgrade Successful. Please turn Device OFF then ON.", Status());
		// The boot loader must take the ID as one byte, 0x5A or 0xA5, and store the first 128 *
		// 2050 = 262400 bytes of the image.
		Assert.Equal(Convert.ToInt32(strID, 16), dev.nImageId);
		Assert.Equal(nImage.Take(128 * 2050), File.ReadAllBytes(Path.Combine(strDir, "image.bin")));
	}
}
