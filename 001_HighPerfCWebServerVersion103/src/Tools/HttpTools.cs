/*
 * Static helpers for HTTP text: percent-decoding and percent-encoding of URL strings through a
 * caller-chosen Encoding, HTML numeric escaping of non-ASCII characters, stripping of surrounding
 * double quotes, and conversion of DateTime to and from HTTP date strings. The methods are
 * independent of each other. The only state is the two name tables that EncodeHttpTime reads.
 */
using System;
using System.Text;

namespace NorvaVio.Server.Tools
{
    public static class HttpTools
    {
        #region Decode & Encode

        public static string DecodeHttpString(string httpString, Encoding encoding)
        {
            // Decodes a given string and removes the '%' sign
            byte[] decodedBytes = new byte[httpString.Length];
            int decodedCount = 0;

            for (int i = 0; i < httpString.Length; i++)
            {
                char c = httpString[i];
                // A '%' counts as an escape only when two hex digits follow it; otherwise it is
                // copied as a literal character.
                if (c == '%' &&
                    i + 2 < httpString.Length &&
                    Uri.IsHexDigit(httpString[i + 1]) &&
                    Uri.IsHexDigit(httpString[i + 2]))
                {
                    // Decode number between i + 1 and i + 2
                    decodedBytes[decodedCount++] = (byte)GeneralTools.HexToDec(httpString.Substring(i + 1, 2));
                    // Skips the two hex digits just consumed; the loop increment then moves past
                    // the whole escape.
                    i += 2;
                }
                else
                    decodedBytes[decodedCount++] = (byte)(c == '+' ? ' ' : c);
            }

            // Only the filled part of the buffer is decoded; for example, "a%20b+c" becomes the
            // bytes a, 0x20, b, space, c and decodes to "a b c".
            return encoding.GetString(decodedBytes, 0, decodedCount);
        }

        static string DecodeHttpStringCharNumToString(string charNumStr)
        {
            int intVal;
            if (charNumStr[0] == 'x' || charNumStr[0] == 'X')
                intVal = GeneralTools.HexToDec(charNumStr.Substring(1, charNumStr.Length - 1));
            else
                intVal = int.Parse(charNumStr);

            byte[] bytes = new byte[2];
            bytes[0] = (byte)(intVal & 0xFF);
            bytes[1] = (byte)((intVal >> 8) & 0xFF);

            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// ASCII letters and digits are kept as they are. Every other character is turned into
        /// bytes by the given encoding, and each byte becomes '%' plus two hex digits; a space in
        /// UTF-8 becomes "%20".
        /// </summary>
        public static string EncodeHttpString(string inputStr, Encoding encoding)
        {
            // The starting capacity assumes about 20 percent growth; the builder still grows
            // further when needed.
            StringBuilder outputSb = new StringBuilder((int)(inputStr.Length * 1.2));

            for (int i = 0; i < inputStr.Length; i++)
            {
                if ((inputStr[i] >= '0' && inputStr[i] <= '9') ||
                    (inputStr[i] >= 'A' && inputStr[i] <= 'Z') ||
                    (inputStr[i] >= 'a' && inputStr[i] <= 'z'))
                    outputSb.Append(inputStr[i]);
                else
                {
                    byte[] bytes = encoding.GetBytes(new char[] { inputStr[i] });
                    for (byte j = 0; j < bytes.Length; j++)
                    {
                        outputSb.Append('%');
                        // Padding keeps bytes below 16 at two digits, so 0x0A is written as "%0A"
                        // rather than "%A".
                        outputSb.Append(GeneralTools.DecToHex(bytes[j]).PadLeft(2, '0'));
                    }
                }
            }

            return outputSb.ToString();
        }

        /// <summary>
        /// Characters up to 0x7F are copied as they are. Others become an HTML numeric reference
        /// built from their UTF-16 code unit.
        /// </summary>
        public static string EncodeHtmlString(string inputStr)
        {
            string result = "";

            for (int i = 0; i < inputStr.Length; i++)
            {
                if (inputStr[i] <= 0x7F)
                    result += inputStr[i].ToString();
                else
                {
                    byte[] bytes = Encoding.Unicode.GetBytes(new char[] { inputStr[i] });
                    if (bytes.Length == 1 &&
                        bytes[0] != '?')
                    {
                        // Don't use escaped unicode, just use a espaced normal char
                        result = result + "%" + GeneralTools.DecToHex(bytes[0]);
                    }
                    else
                    {
                        // Some character unicode char
                        int charVal = 0;
                        // The little-endian UTF-16 bytes are recombined into the code unit value;
                        // for example, U+00E9 gives the bytes E9 00, so charVal is 233 and the
                        // output is "&#233;".
                        bytes = Encoding.Unicode.GetBytes(inputStr[i].ToString());
                        for (byte j = 0; j < bytes.Length; j++)
                            charVal += bytes[j] << (j * 8);

                        result += "&#" + charVal + ";";
                    }
                }
            }

            return result;
        }
        #endregion

        #region Remove qoutes from string

        /// <summary>
        /// Null is passed through as null. Quotes are removed from both ends when both are present,
        /// or else from whichever end has one; both "\"abc\"" and "\"abc" give "abc".
        /// </summary>
        public static string RemoveQuotes(string inputString)
        {
            if (inputString == null)
                return null;

            if (inputString.StartsWith("\"") &&
                inputString.EndsWith("\""))
                inputString = inputString.Substring(1, inputString.Length - 2);
            else
            {
                if (inputString.StartsWith("\""))
                    inputString = inputString.Substring(1);

                if (inputString.EndsWith("\""))
                    inputString = inputString.Substring(0, inputString.Length - 1);
            }

            return inputString;
        }
        #endregion

        #region Http time
        /// <summary>
        /// The spaces and comma inside these entries do the separating, so EncodeHttpTime adds no
        /// separators of its own around the day and month names.
        /// </summary>
        private static string[] monthNames = new string[] { " Jan ", " Feb ", " Mar ", " Apr ", " May ", " Jun ", " Jul ", " Aug ", " Sep ", " Oct ", " Nov ", " Dec "  };
        private static string[] dayNames = new string[] { "Sun, ", "Mon, ", "Tue, ", "Wed, ", "Thu, ", "Fri, ", "Sat, " };
        /// <summary>
        /// Produces "Ddd, D Mon YYYY HH:MM:SS GMT" in UTC. The day of the month is not zero-padded.
        /// DayOfWeek starts at Sunday as 0, matching dayNames, and Month starts at 1, hence the -1.
        /// </summary>
        public static string EncodeHttpTime(DateTime time)
        {
            time = time.ToUniversalTime();   // Rfc states everything should be GMT (For now this is also the norm in every browser)
            return dayNames[(int)time.DayOfWeek] + time.Day + monthNames[time.Month-1] + 
                   string.Format("{0:D4} {1:D2}:{2:D2}:{3:D2}", time.Year, time.Hour, time.Minute, time.Second) + " GMT";
        }
        /// <summary>
        /// Uses DateTime.Parse's own format rules. Any string it cannot parse gives the current
        /// local time instead of an exception.
        /// </summary>
        public static DateTime DecodeHttpTime(string timeStr)
        {
            try
            {
                return DateTime.Parse(timeStr);
            }
            catch
            {
                return DateTime.Now;
            }
        }
        #endregion




    }
}
