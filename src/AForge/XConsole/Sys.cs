using System;

namespace XConsole
{
	public class Sys
	{
		public string SubString(string str, int nStart, int nLen)
		{
			if (nLen < 0)
				return str.Substring(nStart);
			return str.Substring(nStart, nLen);
		}

		public string NumToStr(int n)
		{
			return n.ToString();
		}

		// n with at least nDigit digits, nDecimal of them behind a point
		public string NumToStr(int n, int nDigit, int nDecimal)
		{
			string str = n.ToString().PadLeft(nDigit, '0');
			if (nDecimal > 0)
				str = str.Insert(str.Length - nDecimal, ".");
			return str;
		}

		public int StrToInt32(string str)
		{
			int n;
			int.TryParse(str, out n);
			return n;
		}

		public string StrShrink(string str)
		{
			return str.TrimEnd(' ');
		}

		public string StrSpaceConv(string str)
		{
			return str.Replace(' ', '_');
		}

		public int HexToNum(char c1, char c2)
		{
			return Convert.ToInt32("" + c1 + c2, 16);
		}

		// The device's character codes: ' ' to '~' are 0 to 94, anything else is a space
		public int CharEncode(char c)
		{
			return (c >= ' ' && c <= '~') ? c - ' ' : 0;
		}

		public char CharDecode(int n)
		{
			return (n >= 0 && n <= 94) ? (char)(n + ' ') : ' ';
		}

		// A frame carries numbers in printable bytes: six bits a byte, from 32, the most significant first
		public byte ConvNumToAsc(int n, int nPos)
		{
			return (byte)(((n >> (6 * nPos)) & 63) + 32);
		}

		public int ConvAscToNum(byte[] nBuf, int nStart, int nCount)
		{
			int n = 0;
			for (int i = nStart; i < nStart + nCount; i++)
				n = n * 64 + nBuf[i] - 32;
			return n;
		}
	}
}
