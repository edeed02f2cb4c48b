/*
 * Writes console messages in fixed colors: every Print helper picks a color and passes it to
 * PrintWithColor, which restores the previous foreground color afterwards.
 */
using System;

namespace DorroVel.utils
{
    public static class BrinenexPrint
    {
        //
        // Print the message in the given color, newLine = 0 keeps the cursor on the same line
        //
        public static void PrintWithColor(string msg, ConsoleColor color, int newLine = 1)
        {
            // Saving the current color lets output after this call keep the color that was set
            // before it.
            ConsoleColor lastColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.Write(msg);
            // Any nonzero newLine, negative included, ends the line; with 0 the next print
            // continues on the same line, possibly in another color.
            if (newLine != 0)
                Console.WriteLine();
            Console.ForegroundColor = lastColor;
        }

        public static void PrintNormal(string msg, int newLine = 1)
        {
            PrintWithColor(msg, ConsoleColor.Gray, newLine);
        }

        public static void PrintError(string msg, int newLine = 1)
        {
            PrintWithColor(msg, ConsoleColor.Red, newLine);
        }

        public static void PrintWarning(string msg, int newLine = 1)
        {
            PrintWithColor(msg, ConsoleColor.Yellow, newLine);
        }

        public static void PrintSuccess(string msg, int newLine = 1)
        {
            PrintWithColor(msg, ConsoleColor.Green, newLine);
        }

        public static void PrintInfo(string msg, int newLine = 1)
        {
            PrintWithColor(msg, ConsoleColor.Cyan, newLine);
        }

        public static void PrintTitle(string msg, int newLine = 1)
        {
            PrintWithColor(msg, ConsoleColor.Blue, newLine);
        }

        public static void PrintVersion(string msg, int newLine = 1)
        {
            PrintWithColor(msg, ConsoleColor.DarkCyan, newLine);
        }

        public static void PrintUartData(string data, int newLine = 1)
        {
            PrintWithColor(data, ConsoleColor.White, newLine);
        }
    }
}
