/*
 * Collects generated text as a list of rows, each prefixed with one pad character per level of a
 * running depth counter, and joins them with CRLF in GetCode. Push writes a row and then goes one
 * level deeper, while Pop comes back a level before writing. An opening row therefore lines up
 * with its closing row only when every Push is paired with a Pop.
 */
using System;
using System.Collections.Generic;

namespace Marshal.Code
{
    public class CodeContainer
    {
        #region variables

        protected char _pad = '\t';
        protected List<string> _rows = new List<string>();
        /// <summary>
        /// Number of _pad characters that WriteLine puts before each row; WriteRaw ignores it.
        /// </summary>
        protected int _indent = 0;

        #endregion

        #region core

        protected void Reset()
        {
            _rows = new List<string>();
            _indent = 0;
        }

        protected string GetCode()
        {
            return string.Join("\r\n", _rows.ToArray());
        }

        protected void WriteBlankLine()
        {
            WriteLine("");
        }

        protected void CopyFrom(CodeContainer cc)
        {
            foreach (string row in cc._rows)
            {
                // Counts the leading pad characters of the copied row, for example 2 for
                // "\t\tfoo", and adds them to this container's depth for that row. Nested rows
                // keep their relative indentation under the current level.
                int i = row.Length - row.TrimStart(_pad).Length;
                _indent += i;
                WriteLine(row.TrimStart(_pad));
                _indent -= i;
            }
        }

        protected void WriteLine(string row)
        {
            if (string.IsNullOrEmpty(row))
            {
                row = String.Empty;
            }

            // PadLeft to Length + _indent adds exactly _indent pad characters, so "x" at depth 2
            // becomes "\t\tx".
            _rows.Add(row.PadLeft((row.Length + _indent), _pad));
        }

        /// <summary>
        /// Writes the supplied raw line of code without applying any structuring. Good when writing large amounts of already structured prose/code.
        /// </summary>
        /// <param name="row">Raw row of code to write.</param>
        protected void WriteRaw(string row)
        {
            if (string.IsNullOrEmpty(row))
            {
                row = String.Empty;
            }

            _rows.Add(row);
        }

        protected void AppendToLine(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                s = String.Empty;
            }

            // Extends the last row, so at least one row must already exist; on an empty list the
            // index is -1 and the call throws.
            _rows[_rows.Count - 1] += s;
        }

        /// <summary>
        /// Writes before deepening, so the opening row stays at the outer level and only the rows
        /// after it nest.
        /// </summary>
        protected void Push(FCodeWriter writer)
        {
            writer();
            _indent++;
        }

        protected void Push(string  row)
        {
            Push(() => WriteLine(row));
        }

        protected void Pop(FCodeWriter writer)
        {
            // Drops the depth before writing, so the closing row sits at the same level as its
            // opening row.
            _indent--;
            writer();
        }

        protected void Pop(string row)
        {
            Pop(() => WriteLine(row));
        }

        protected void PushPop(FCodeWriter writer)
        {
            _indent++;
            writer();
            _indent--;
        }

        protected void PushPop(string row)
        {
            PushPop(() => WriteLine(row));
        }

        #endregion
    }
}
