/*
 * Wraps another TextWriter so that single-character, string and string-line writes set the console
 * foreground colour, forward the text to the wrapped writer, then reset the colour. Other
 * overloads use the TextWriter base implementations. The wrapper reports the wrapped writer's
 * encoding as its own.
 */
using System;
using System.IO;
using System.Text;

namespace PriroTia.Common
{
    public class ColorTextWriter : TextWriter
    {
        private readonly TextWriter original;
        private readonly ConsoleColor color;

        public ColorTextWriter(TextWriter original, ConsoleColor color)
        {
            this.original = original;
            this.color = color;
        }

        public override Encoding Encoding => original.Encoding;

        public override void Write(char value)
        {
            Console.ForegroundColor = color;
            original.Write(value);
            Console.ResetColor();
        }

        public override void Write(string value)
        {
            // Null becomes empty, so the colour is still set and reset and the wrapped writer
            // never receives null.
            value ??= string.Empty;
            Console.ForegroundColor = color;
            original.Write(value);
            Console.ResetColor();
        }

        public override void WriteLine(string value)
        {
            value ??= string.Empty;
            Console.ForegroundColor = color;
            original.WriteLine(value);
            Console.ResetColor();
        }
    }
}
