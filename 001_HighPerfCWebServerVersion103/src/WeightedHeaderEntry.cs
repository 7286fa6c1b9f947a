using System;

namespace NorvaVio.Server
{
    /// <summary>
    /// One item of a weighted header, split into the value and its q weight. The weight defaults to
    /// 1.0. userData is left for callers to fill.
    /// </summary>
    public class WeightedHeaderEntry<Type>
    {
        private string _entry;
        public Type userData;

        public string entry
        {
            get { return _entry; }
        }
        public float weight
        {
            get { return _weight; }
        }
        private float _weight = 1.0f;

        //Constructors
        //****************************

        //WeightedHeaderEntry constructor by raw header entry
        public WeightedHeaderEntry(string rawEntry)
        {
            //Pass empty entries
            if (rawEntry == null || rawEntry.Length == 0)
            {
                _entry = "";
                return;
            }

            
            // Only ";q=" directly after the semicolon is recognised, so "; q=0.5" keeps weight
            // 1.0.
            int index = rawEntry.IndexOf(';'); //Get the index of ';'
            
            //If there is no ';' => no weight value is available
            if (index < 0)
            {
                _entry = rawEntry;
                return; //return
            }

            //Get all the text before ';' and save it as the _entry value
            _entry = rawEntry.Substring(0, index);
            
            //Get the weight value from the raw header value but only if the syntax is valid (if: "...;q=X" where X is a float number that represents the weight
            if (rawEntry.Length > index + 2 && rawEntry[index + 1] == 'q' && rawEntry[index + 2] == '=')
            {
                // en-US number format lets "0.8" parse regardless of the current culture. For
                // example, "text/html;q=0.8" gives entry "text/html" and weight 0.8. If parsing
                // fails, TryParse sets _weight to 0.
                float.TryParse(rawEntry.Substring(index + 3), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("en-US").NumberFormat, out _weight);
            }
        }
    }
}
