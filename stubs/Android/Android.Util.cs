// Stand-in for Mono.Android's Android.Util: Base64 decoding and the system log (written to the console).
namespace Android.Util
{
    using System;

    [Flags]
    public enum Base64Flags { Default = 0 }

    public class Base64 : Java.Lang.Object
    {
        /// <summary>Standard alphabet; line breaks and missing padding tolerated; bad input throws.</summary>
        public static byte[] Decode(string str, Base64Flags flags)
        {
            string text = string.Concat(str.Split(new[] { '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            return Convert.FromBase64String(text.PadRight(text.Length + ((4 - (text.Length % 4)) % 4), '='));
        }
    }

    public sealed class Log : Java.Lang.Object
    {
        private Log() { }

        public static int Error(string tag, string msg) => Write('E', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);

        private static int Write(char priority, string tag, string msg)
        {
            string line = priority + "/" + tag + ": " + msg;
            Console.WriteLine(line);
            return line.Length;
        }
    }
}
