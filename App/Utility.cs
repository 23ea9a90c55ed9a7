using System;

namespace ManageLegion.Source.App
{
    public static class Utility
    {
        /// <summary>
        /// Writes the line to the program's log, the console.
        /// </summary>
        public static void Log(string text)
        {
            Console.WriteLine(text);
        }
    }
}
