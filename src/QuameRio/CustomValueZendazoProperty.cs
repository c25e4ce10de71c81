/*
 * Lets int and double be used as custom values. TryParse turns text into bytes through
 * BinaryHelper, and Instantiate and PrettyPrint read those bytes back from a given offset.
 */
using System.IO;
using Zendazo;
using Zendazo.Runtime;
using QuameRio;

namespace QuameRio
{
[ZendazoCustomValue (typeof (int))]
public class IntCustomValue : ICustomValue
{
	/// <summary>
	/// On a parse failure bs is set to null and false is returned, so callers must check the result
	/// before using bs.
	/// </summary>
	public bool TryParse (string text, out byte[] bs)
	{
		int val;
		if (Utils.TryParseInt (text, out val)) {
			MemoryStream m = new MemoryStream ();
			BinaryHelper.WriteInteger (val, m);
			bs = m.ToArray ();
			return true;
		}
		bs = null;
		return false;
	}
	public object Instantiate (byte[] bs, int off, int count)
	{
		// off is a value parameter, so advancing it by ref here leaves the caller's offset
		// unchanged.
		return BinaryHelper.ReadInteger (bs, ref off);
	}
	public string PrettyPrint (byte[] bs, int off, int count)
	{
		int i = BinaryHelper.ReadInteger (bs, ref off);
		return string.Format ("{0}", i);
	}
}

[ZendazoCustomValue (typeof (double))]
public class DoubleCustomValue : ICustomValue
{
	public bool TryParse (string text, out byte[] bs)
	{
		double val;
		if (Utils.TryParseDouble (text, out val)) {
			MemoryStream m = new MemoryStream ();
			BinaryHelper.WriteDouble (val, m);
			bs = m.ToArray ();
			return true;
		}
		bs = null;
		return false;
	}
	public object Instantiate (byte[] bs, int off, int count)
	{
		return BinaryHelper.ReadDouble (bs, ref off);
	}
	public string PrettyPrint (byte[] bs, int off, int count)
	{
		double d = BinaryHelper.ReadDouble (bs, ref off);
		return string.Format ("{0}", d);
	}
}
}
