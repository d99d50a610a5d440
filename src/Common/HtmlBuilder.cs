/*
 * Wraps a StringBuilder behind chainable calls that each return the same builder. Only AppendLine
 * writes indentation and a line break; Append, AppendFormat and Insert write raw text at the end
 * or at an index. IndentLevel is shared by all later AppendLine calls, so callers pair Indent and
 * Unindent around nested output.
 */
using System;
using System.Text;

namespace BraroRen.TypograFix.Common
{
    /// <summary>
    /// a StringBuilder for HTML whose AppendLine indents the line by two spaces a level
    /// </summary>
    public class HtmlBuilder
    {
        private readonly StringBuilder builder;
        private readonly string newLine = Environment.NewLine;

        public HtmlBuilder()
        {
            builder = new StringBuilder();
        }

        public HtmlBuilder(int capacity)
        {
            builder = new StringBuilder(capacity);
        }

        /// <summary>
        /// Chains to the parameterless constructor so the StringBuilder exists before newLine is
        /// replaced; a readonly field may still be set in a constructor.
        /// </summary>
        public HtmlBuilder(string newLine) : this()
        {
            this.newLine = newLine;
        }

        public int IndentLevel { get; private set; }

        public int Length
        {
            get { return builder.Length; }
        }

        public HtmlBuilder Indent()
        {
            IndentLevel++;
            return this;
        }

        public HtmlBuilder Unindent()
        {
            IndentLevel--;
            return this;
        }

        public HtmlBuilder Append(string value)
        {
            builder.Append(value);
            return this;
        }

        public HtmlBuilder Append(char value)
        {
            builder.Append(value);
            return this;
        }

        public HtmlBuilder AppendFormat(string format, params object[] args)
        {
            builder.AppendFormat(format, args);
            return this;
        }

        public HtmlBuilder AppendLine(string value)
        {
            // Each level adds two spaces, so at level 2 the value starts after four spaces. Text
            // added later with Append lands after the line break and gets no indent.
            builder.Append(' ', 2 * IndentLevel).Append(value).Append(newLine);
            return this;
        }

        public HtmlBuilder AppendLineIf(string value, bool condition)
        {
            return condition ? AppendLine(value) : this;
        }

        /// <summary>
        /// The index is a position in the text built so far; 0 puts the value at the start.
        /// </summary>
        public HtmlBuilder Insert(string value, int index)
        {
            builder.Insert(index, value);
            return this;
        }

        /// <summary>
        /// Only the count characters from startIndex are searched, and both bounds must fall within
        /// the current Length.
        /// </summary>
        public HtmlBuilder Replace(char oldChar, char newChar, int startIndex, int count)
        {
            builder.Replace(oldChar, newChar, startIndex, count);
            return this;
        }

        public override string ToString()
        {
            return builder.ToString();
        }
    }
}
