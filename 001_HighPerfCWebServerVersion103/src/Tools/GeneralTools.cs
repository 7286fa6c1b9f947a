using System;

namespace NorvaVio.Server.Tools
{
    public static class GeneralTools
    {
        /// <summary>
        /// Converts a hex number 'hexValue' to a base 10 number 'return'
        /// </summary>
        public static int HexToDec(string hexValue)
        {
            // Case-insensitive. A character outside 0-9 and a-f adds nothing but still takes a
            // digit position. For example, "1F" gives 1*16 + 15 = 31.
            hexValue = hexValue.ToLower();
            int sum = 0;
            for (int i = 0; i < hexValue.Length; i++)
            {
                if (hexValue[i] >= '1' && hexValue[i] <= '9')
                {
                    sum += (hexValue[i] - '0') * (int)Math.Pow(16, hexValue.Length - i - 1);
                }
                else if (hexValue[i] >= 'a' && hexValue[i] <= 'f')
                {
                    sum += (hexValue[i] - 'a' + 10) * (int)Math.Pow(16, hexValue.Length - i - 1);
                }
            }
            return sum;
        }

        /// <summary>
        /// Converts a decimal number 'decValue' to a base-16 number 'return' as a string
        /// </summary>
        public static string DecToHex(int decValue)
        {
            //Determine number of digits
            int digitCount = 1;
            // digitCount becomes the smallest n with 16^n > decValue. For example, 255 gives 2 and
            // 256 gives 3, and zero keeps one digit, "0".
            while (decValue >= (int)Math.Pow(16, digitCount))
            {
                digitCount++;
            }

            //Determine the value of each digit and add it to the string
            string numStr = "";
            for (int i = digitCount - 1; i >= 0; i--)
            {
                float givenDigitValue = (float)Math.Pow(16, i);
                // Worked example for 255: i=1 gives multiplier 15 ('f') and leaves 15, then i=0
                // gives 'f', so the result is "ff". Digits are lowercase.
                int multiplier = (int)Math.Floor(decValue / givenDigitValue);
                if (multiplier <= 9)
                {
                    numStr += (char)(multiplier + '0');
                }
                else
                {
                    numStr += (char)(multiplier - 10 + 'a');
                }
                decValue -= (int)givenDigitValue * multiplier;
            }

            return numStr;
        }

        /// <summary>
        /// Returns wether two DateTime values are equal (to the second)
        /// </summary>
        public static bool DatesEqual(DateTime d1, DateTime d2)
        {
            // Only calendar fields are compared, so Kind and sub-second parts are ignored.
            return (d1.Year == d2.Year && d1.Month == d2.Month && d1.Day == d2.Day && d1.Hour == d2.Hour && d1.Minute == d2.Minute && d1.Second == d2.Second);
        }
    }

    public struct Range
    {
        public int first;
        public int last;

        public Range(int first, int last)
        {
            this.first = first;
            this.last = last;
        }
    }
}
