using System;
using System.Windows.Forms;

namespace XConsole
{
	static class Program
	{
		// XConsole <IPv4 address> <TCP port> | XConsole <serial port> <baud>
		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new WndFrame(args));
		}
	}
}
