namespace ZENMEZO.Common
{
using System;
using System.Globalization;
using System.IO;

// Delphi-like string, number and date helpers; called plainly and as extension methods.
// Dates are written and read in the German form dd.MM.yyyy HH:mm.
public static class SysUtils
{
	public const string DateTimeFormat = "dd.MM.yyyy HH:mm";
	static readonly CultureInfo German = new CultureInfo("de-DE");

	public static string IntToStr(this int Value)
	{
		return Value.ToString(CultureInfo.InvariantCulture);
	}

	public static int StrToInt(this string S)
	{
		return int.Parse(S, NumberStyles.Integer, CultureInfo.InvariantCulture);
	}

	// Der Vorgabewert gilt, wenn S keine ganze Zahl ist
	public static int StrToIntDef(this string S, int Default)
	{
		int Result;
		return int.TryParse(S, NumberStyles.Integer, CultureInfo.InvariantCulture, out Result) ? Result : Default;
	}

	public static int HexStrToInt(string S)
	{
		return Convert.ToInt32(S, 16);
	}

	public static string ByteToHexStr(byte Value)
	{
		return Value.ToString("X2");
	}

	// zwei Nachkommastellen
	public static string FloatToStr2(double Value)
	{
		return Value.ToString("0.00", German);
	}

	// String in SQL-Hochkommas
	public static string HKString(this string S)
	{
		return "'" + S + "'";
	}

	// Teilstring ab Position Index (1-basiert), höchstens Count Zeichen
	public static string Copy(string S, int Index, int Count)
	{
		if (Index < 1)
			Index = 1;
		if (S == null || Index > S.Length || Count < 1)
			return "";
		return S.Substring(Index - 1, Math.Min(Count, S.Length - Index + 1));
	}

	// rechtsbündig auf Len Zeichen mit Fill auffüllen
	public static string FillStr(string S, int Len, string Fill)
	{
		return S.PadLeft(Len, Fill[0]);
	}

	public static string StringReplace(string S, string OldPattern, string NewPattern)
	{
		return S.Replace(OldPattern, NewPattern);
	}

	public static string DateTimeToStr(this DateTime Value)
	{
		return Value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
	}

	// liest die deutsche Form (dd.MM.yyyy [HH:mm[:ss]]); passt sie nicht, die Form Format
	public static DateTime StrToDateTime(this string S, string Format = null)
	{
		DateTime Result;
		if (DateTime.TryParse(S, German, DateTimeStyles.None, out Result))
			return Result;
		return Format == null ? DateTime.Parse(S, German) : DateTime.ParseExact(S, Format, CultureInfo.InvariantCulture);
	}

	public static void StreamCopy(Stream Dest, Stream Source)
	{
		Source.CopyTo(Dest);
	}
}
}
