/*
 * Drops everything through the first '=' when asked, keeping the whole string if none exists, then
 * trims whitespace and NUL characters: "id= ab" becomes "ab".
 */
using System;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
	public class Utils
	{
		public const char P83PrefixDelimiterChar = '=';
		public static char[] P83ExtraTrimChars = new char[] {(char)0};


		public static string NormalizePage83Descriptor(string value, bool containsprefix)
		{
			if (containsprefix)
			{
				value = value.Substring(1 + value.IndexOf(P83PrefixDelimiterChar));
			}

			return value.Trim().Trim(P83ExtraTrimChars);
		}




	}
}
