/*
 * Writes log lines to the console, by default prefixed with the local time to the millisecond.
 */
using System;

namespace LibBLE
{
    public class BLEDebug
    {
        public static void Log(string mData, bool bShowTime = true)
        {
            if(bShowTime)
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss fff ") + mData);
            else
            Console.WriteLine(mData);
        }
    }
}
