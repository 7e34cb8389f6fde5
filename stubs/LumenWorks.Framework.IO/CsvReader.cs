// Small working replacement for LumenWorks.Framework.IO.Csv.CsvReader: reads delimited records
// with quoted fields, an escape character inside quotes, comment lines and value trimming.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LumenWorks.Framework.IO.Csv
{
    /// <summary>
    /// Only two of the library's trimming options exist here; LumenWorks' ValueTrimmingOptions also
    /// has UnquotedOnly and QuotedOnly.
    /// </summary>
    public enum ValueTrimmingOptions
    {
        None,
        All
    }

    public class CsvReader : IDisposable
    {
        private readonly TextReader _Reader;
        private readonly char _Delimiter;
        private readonly char _Quote;
        private readonly char _Escape;
        private readonly char _Comment;
        private readonly ValueTrimmingOptions _Trimming;
        private readonly List<string> _Fields = new List<string>();

        /// <summary>
        /// hasHeaders is ignored, so ReadNextRecord returns the first record like any other,
        /// whereas LumenWorks takes it as the header row when hasHeaders is true.
        /// </summary>
        public CsvReader(TextReader reader, bool hasHeaders, char delimiter, char quote, char escape, char comment, ValueTrimmingOptions trimmingOptions)
        {
            _Reader = reader;
            _Delimiter = delimiter;
            _Quote = quote;
            _Escape = escape;
            _Comment = comment;
            _Trimming = trimmingOptions;
        }

        /// <summary>
        /// The field of the current record at that index.
        /// </summary>
        public string this[int field]
        {
            get { return _Fields[field]; }
        }

        /// <summary>
        /// Reads the next record; false at the end of the data. Empty and comment lines are
        /// skipped; a quoted field may span lines.
        /// </summary>
        public bool ReadNextRecord()
        {
            string line;
            do
            {
                line = _Reader.ReadLine();
                if (line == null)
                    return false;
            }
            while (line.Length == 0 || line[0] == _Comment);

            _Fields.Clear();
            var field = new StringBuilder();
            bool inQuotes = false;
            int i = 0;
            while (true)
            {
                if (i == line.Length)
                {
                    if (inQuotes)
                    {
                        var next = _Reader.ReadLine();
                        if (next != null)
                        {
                            field.Append('\n');
                            line = next;
                            i = 0;
                            continue;
                        }
                    }
                    _AddField(field);
                    return true;
                }
                var c = line[i++];
                if (inQuotes)
                {
                    if (c == _Escape && i < line.Length && (line[i] == _Quote || line[i] == _Escape))
                        field.Append(line[i++]);
                    else if (c == _Quote)
                        inQuotes = false;
                    else
                        field.Append(c);
                }
                else if (c == _Quote && field.ToString().Trim().Length == 0)
                {
                    field.Clear();
                    inQuotes = true;
                }
                else if (c == _Delimiter)
                {
                    _AddField(field);
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
        }

        private void _AddField(StringBuilder field)
        {
            var value = field.ToString();
            _Fields.Add(_Trimming == ValueTrimmingOptions.All ? value.Trim() : value);
        }

        public void Dispose()
        {
            _Reader.Dispose();
        }
    }
}
