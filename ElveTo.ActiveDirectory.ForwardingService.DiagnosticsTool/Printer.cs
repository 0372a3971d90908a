/*
 * Writes to the console in a fluent style, with each method returning the same instance so calls
 * can be chained. A shared indent prefix, two spaces per level, goes before each line that Write
 * prints. A colour given to Write applies to that line only, and the previous foreground colour is
 * restored afterwards.
 */
using System;
using System.Collections.Generic;

namespace ElveTo.ActiveDirectory.ForwardingService.DiagnosticsTool
{
    public class Printer
    {
        private string _indent = "";

        public Printer Write(object obj = null, ConsoleColor? color = null)
        {
            if (color != null)
            {
                // A null obj prints a line holding only the indent.
                WithColor(color.Value, () => Console.WriteLine(_indent + obj?.ToString()));
            }
            else
            {
                Console.WriteLine(_indent + obj?.ToString());
            }

            return this;
        }

        public Printer WriteMany<T>(IEnumerable<T> items, ConsoleColor? color = null)
        {
            foreach (T item in items)
            {
                this.Write(item, color);
            }

            return this;
        }

        public Printer NewLine()
        {
            Console.WriteLine();
            return this;
        }

        public Printer Indent()
        {
            _indent += "  ";
            return this;
        }

        public Printer Unindent()
        {
            // Drops one two-space level; at length 2 or less it resets to empty, so extra Unindent
            // calls leave it empty, e.g. "  " becomes "".
            _indent = _indent.Length > 2 ? _indent.Substring(0, _indent.Length - 2) : "";
            return this;
        }

        private static void WithColor(ConsoleColor color, Action action)
        {
            ConsoleColor original = Console.ForegroundColor;
            Console.ForegroundColor = color;
            action();
            Console.ForegroundColor = original;
        }
    }
}
