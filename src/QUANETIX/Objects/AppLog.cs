/*
 * The program's log front: plain text and exceptions, passed on to UtilsLib.Log. Text is written
 * as it is, never used as a format string.
 */
using System;
using UtilsLib;

namespace CML
{
    public static class AppLog
    {
        public static void Write(string text)
        {
            Log.Write(LogType.Normal, text);
        }

        public static void Write(Exception ex)
        {
            Log.Write(ex);
        }

        public static void Write(Exception ex, string text)
        {
            Log.Write(text + ": ", ex);
        }
    }
}
