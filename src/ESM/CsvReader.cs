/*
 * Parses delimited text in two steps. Split walks the text one character at a time, tracking
 * whether it is inside quotes, and yields each non-blank line as an array of fields. Load then
 * takes the first line as the header, mapping each trimmed column name to its index, and keeps the
 * other lines as rows. EnumDataRows wraps each row with the shared column map, so cells are read
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ESM
{
    /// <summary>
    /// Reads a delimited table whose first line names the columns; each later non-empty line is a
    /// data row. A field in quotes may hold the separators, and a doubled quote stands for one quote.
    /// </summary>
    public class CsvReader
    {
        /// <summary>
        /// A repeated header name maps to its last column.
        /// </summary>
        private Dictionary<string, int> columns = new Dictionary<string, int>();
        private List<string[]> rows = new List<string[]>();

        public void Load(char lineSeparator, char fieldSeparator, char quote, string text)
        {
            columns.Clear();
            rows.Clear();
            List<string[]> lines = Split(lineSeparator, fieldSeparator, quote, text);
            // Empty or blank-only text leaves the reader with no columns and no rows.
            if (lines.Count == 0)
            {
                return;
            }
            for (int i = 0; i < lines[0].Length; i++)
            {
                columns[lines[0][i].Trim()] = i;
            }
            rows.AddRange(lines.GetRange(1, lines.Count - 1));
        }

        public IEnumerable<Row> EnumDataRows()
        {
            foreach (var fields in rows)
            {
                yield return new Row(columns, fields);
            }
        }

        private static List<string[]> Split(char lineSeparator, char fieldSeparator, char quote, string text)
        {
            var lines = new List<string[]>();
            var fields = new List<string>();
            var field = new StringBuilder();
            bool inQuotes = false;
            // Runs one step past the end and treats that step as a line separator, so a last line
            // without a trailing separator is still kept.
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : lineSeparator;
                // The extra end step is never taken as quoted, so an unclosed quote still ends its
                // field and line.
                if (inQuotes && i < text.Length)
                {
                    // Inside quotes, two quotes in a row stand for one: "a""b" reads as a"b.
                    if (c == quote && i + 1 < text.Length && text[i + 1] == quote)
                    {
                        field.Append(quote);
                        i++;
                    }
                    else if (c == quote)
                    {
                        inQuotes = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == quote)
                {
                    inQuotes = true;
                }
                else if (c == fieldSeparator)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == lineSeparator)
                {
                    // Trimming a trailing '\r' lets text with CRLF line ends be split on '\n'.
                    fields.Add(field.ToString().TrimEnd('\r'));
                    field.Clear();
                    // A line holding one empty field is blank and is dropped; a line of only a
                    // separator has two fields and is kept.
                    if (fields.Count > 1 || fields[0].Length > 0)
                    {
                        lines.Add(fields.ToArray());
                    }
                    fields.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            return lines;
        }

        /// <summary>
        /// One data row; cells are found by their column's name.
        /// </summary>
        public class Row
        {
            private readonly Dictionary<string, int> columns;
            private readonly string[] fields;

            public Row(Dictionary<string, int> columns, string[] fields)
            {
                this.columns = columns;
                this.fields = fields;
            }

            /// <summary>
            /// True when the table has the column and this row has a non-empty cell in it.
            /// </summary>
            public bool HasColumn(string column)
            {
                int index;
                // Short rows and whitespace-only cells both count as absent.
                return columns.TryGetValue(column, out index) && index < fields.Length && fields[index].Trim().Length > 0;
            }

            /// <summary>
            /// The cell's text; a missing column throws, a cell the row lacks is empty.
            /// </summary>
            public string GetString(string column)
            {
                int index;
                if (!columns.TryGetValue(column, out index))
                {
                    throw new KeyNotFoundException("no column " + column);
                }
                return index < fields.Length ? fields[index].Trim() : "";
            }

            public int GetInt(string column)
            {
                return int.Parse(GetString(column), CultureInfo.InvariantCulture);
            }

            public float GetFloat(string column, float defaultValue)
            {
                // An absent or blank cell gives defaultValue; GetInt has no default and throws on
                // an empty cell.
                return HasColumn(column) ? float.Parse(GetString(column), CultureInfo.InvariantCulture) : defaultValue;
            }

            public override string ToString()
            {
                return string.Join(";", fields);
            }
        }
    }
}
