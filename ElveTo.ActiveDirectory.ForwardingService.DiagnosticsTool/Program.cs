/*
 * Runs PowerArgs actions on Tool. Command-line arguments run one action directly. With no
 * arguments, it prints help, then repeatedly reads a line, splits it into arguments and invokes
 * the matching action. Errors inside the loop are printed in red and the loop keeps going.
 */
using System;
using PowerArgs;

namespace ElveTo.ActiveDirectory.ForwardingService.DiagnosticsTool
{
    class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                InteractiveMode();
            }
            else
            {
                Args.InvokeAction<Tool>(args);
            }
        }

        public static void InteractiveMode()
        {
            Args.InvokeAction<Tool>(new[] { "-?" });

            string input;
            do
            {
                Console.Write("\n>");
                input = Console.ReadLine();
                // ReadLine returns null at end of input, which ends the loop before any parsing.
                if (input == null)
                    break;
                string[] arguments = Args.Convert(input);

                try
                {
                    // The word "exit" also reaches here before the loop condition stops the loop.
                    Args.InvokeAction<Tool>(arguments);
                }
                catch (Exception ex)
                {
                    ConsoleColor cc = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(ex.Message);
                    Console.ForegroundColor = cc;
                }
            } while (input != "exit");
        }
    }
}
