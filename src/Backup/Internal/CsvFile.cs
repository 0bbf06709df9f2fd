using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 备份用的CSV文件（RFC 4180：逗号分隔，首行是列名；含逗号、引号、换行的字段加引号，引号写两遍）。
    /// null写成不加引号的空字段，空字符串写成""，读回时两者可以区分。
    /// </summary>
    internal static class CsvFile
    {
        private static readonly char[] QuotedChars = { ',', '"', '\r', '\n' };

        public static void Write(string path, string[] header, IEnumerable<string[]> rows)
        {
            var sb = new StringBuilder();
            AppendRow(sb, header);
            foreach (var row in rows)
            {
                AppendRow(sb, row);
            }
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// 读出首行之后的各行；首行与header不符或某行列数不对时抛出FormatException
        /// </summary>
        public static List<string[]> Read(string path, string[] header)
        {
            var rows = Parse(File.ReadAllText(path, Encoding.UTF8));
            if (rows.Count == 0 || string.Join(",", rows[0]) != string.Join(",", header))
            {
                throw new FormatException("Unexpected header in " + path);
            }
            rows.RemoveAt(0);
            foreach (var row in rows)
            {
                if (row.Length != header.Length)
                {
                    throw new FormatException("Row with " + row.Length + " fields in " + path);
                }
            }
            return rows;
        }

        private static void AppendRow(StringBuilder sb, string[] row)
        {
            for (int i = 0; i < row.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                var field = row[i];
                if (field == null)
                {
                    continue;
                }
                if (field.Length == 0 || field.IndexOfAny(QuotedChars) >= 0)
                {
                    sb.Append('"').Append(field.Replace("\"", "\"\"")).Append('"');
                }
                else
                {
                    sb.Append(field);
                }
            }
            sb.Append("\r\n");
        }

        private static List<string[]> Parse(string text)
        {
            var rows = new List<string[]>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            int i = 0;

            while (i < text.Length)
            {
                char c = text[i++];
                if (c == '"' && field.Length == 0 && !quoted)
                {
                    quoted = true;
                    while (true)
                    {
                        if (i >= text.Length)
                        {
                            throw new FormatException("Unterminated quoted field");
                        }
                        c = text[i++];
                        if (c != '"')
                        {
                            field.Append(c);
                        }
                        else if (i < text.Length && text[i] == '"')
                        {
                            field.Append('"');
                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                else if (c == ',' || c == '\r' || c == '\n')
                {
                    row.Add(quoted || field.Length > 0 ? field.ToString() : null);
                    field.Clear();
                    quoted = false;
                    if (c != ',')
                    {
                        if (c == '\r' && i < text.Length && text[i] == '\n')
                        {
                            i++;
                        }
                        rows.Add(row.ToArray());
                        row.Clear();
                    }
                }
                else
                {
                    field.Append(c);
                }
            }
            if (quoted || field.Length > 0 || row.Count > 0)
            {
                row.Add(quoted || field.Length > 0 ? field.ToString() : null);
                rows.Add(row.ToArray());
            }
            return rows;
        }
    }
}
