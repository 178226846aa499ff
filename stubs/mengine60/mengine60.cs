// Stand-in for the cataloguing tool's MARC engine (mengine60), which no registry serves:
// only ReadMarc, turning binary MARC21 (ISO 2709) records into mnemonic text.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace mengine60
{
	public class mengine60
	{
		//Returns 0, with a positive code in error, when a record is not well-formed
		public int ReadMarc(ref string source, ref string dest, out int error, int mode)
		{
			byte[] data = File.ReadAllBytes(source);
			StringBuilder sb = new StringBuilder();
			int len, bas, flen, fpos;

			error = 1;
			for (int pos = 0; pos < data.Length; pos += len)
			{
				if (data.Length - pos < 24 || !Number(data, pos, 5, out len) || !Number(data, pos + 12, 5, out bas) ||
					bas < 25 || len <= bas || pos + len > data.Length || data[pos + len - 1] != 0x1D || data[pos + bas - 1] != 0x1E)
					return 0;

				sb.Append("=LDR  " + Encoding.ASCII.GetString(data, pos, 24) + "\n");
				for (int d = pos + 24; d + 12 < pos + bas; d += 12)
				{
					if (!Number(data, d + 3, 4, out flen) || !Number(data, d + 7, 5, out fpos) || flen == 0 || bas + fpos + flen >= len)
					{
						error = 2;
						return 0;
					}
					sb.Append("=" + Encoding.ASCII.GetString(data, d, 3) + "  " +
						Encoding.UTF8.GetString(data, pos + bas + fpos, flen - 1).Replace('\x1F', '$') + "\n");
				}
				sb.Append("\n");
			}

			File.WriteAllText(dest, sb.ToString(), new UTF8Encoding(false));
			error = 0;
			return 1;
		}

		private static bool Number(byte[] data, int at, int count, out int value)
		{
			return Int32.TryParse(Encoding.ASCII.GetString(data, at, count), NumberStyles.None, CultureInfo.InvariantCulture, out value);
		}
	}
}
