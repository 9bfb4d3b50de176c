/*
 * Parses optional numeric request parameters and falls back to the default on null, unparsable or
 * out-of-range text.
 */
using System;
namespace Melsatia.WebServer
{
    public class UIHelper
    {
        public static int GetStartIndex(string startIndex, int defaultValue)
        {
            int StartRecord = defaultValue;
            if (startIndex != null)
            {
                try
                {
                    StartRecord = Convert.ToInt32(startIndex);
                    // Turns a 1-based index into a 0-based one: "1" gives 0, while "0" gives -1
                    // and so falls back to defaultValue.
                    StartRecord = StartRecord - 1;
                    if (StartRecord < 0)
                        StartRecord = defaultValue;
                }
                catch { }

            }
            return StartRecord;
        }

        public static int GetNumber(string totalObjects, int defaultValue)
        {
            int num = defaultValue;
            if (totalObjects != null)
            {
                try
                {
                    // If Convert.ToInt32 throws, num keeps defaultValue.
                    num = Convert.ToInt32(totalObjects);
                    // Counts below 1 fall back, so "0" or "-5" give defaultValue.
                    if (num < 1)
                        num = defaultValue;
                }
                catch { }

            }
            return num;
        }
    }
}
