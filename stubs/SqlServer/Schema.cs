// A stand-in for the central SQL Server of the DDCDropBox module, which cannot run here. It speaks
// just enough TDS 7.4 for what the module does and interprets no T-SQL. This file reads the table
// definitions (names and columns) out of the CREATE TABLE script the server is started with, and
// out of the CREATE TABLE batches it is sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    sealed class Column
    {
        public string Name;
        public string Type;      // "int", "nvarchar", "datetime", ... in lower case
        public int Length;       // characters for nvarchar, -1 for (max), 0 when not given
        public bool Nullable;
        public bool Identity;
    }

    sealed class Table
    {
        public string Name;
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();   // only bulk loads add rows
    }

    static class Schema
    {
        // Reads "CREATE TABLE [dbo].[name] ( [col] [type](len) NULL|NOT NULL ..., ... )" batches
        // separated by GO. Anything other than CREATE TABLE is ignored.
        public static Dictionary<string, Table> Load(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        // The same for the text of a script or of one batch.
        public static Dictionary<string, Table> Parse(string script)
        {
            var tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
            string text = Regex.Replace(script, @"--[^\n]*", "");
            foreach (string batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                Match m = Regex.Match(batch, @"CREATE\s+TABLE\s+([^\s(]+)\s*\((.*)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!m.Success)
                    continue;
                var table = new Table { Name = BareName(m.Groups[1].Value) };
                foreach (string definition in SplitTopLevel(m.Groups[2].Value))
                {
                    Match c = Regex.Match(definition.Trim(),
                        @"^\[?(\w+)\]?\s*\[?(\w+)\]?\s*(?:\(\s*(\w+)[^)]*\))?(.*)$", RegexOptions.Singleline);
                    if (!c.Success || Regex.IsMatch(c.Groups[1].Value, "^(CONSTRAINT|PRIMARY|UNIQUE|INDEX|FOREIGN|CHECK)$", RegexOptions.IgnoreCase))
                        continue;
                    string length = c.Groups[3].Value;
                    string rest = c.Groups[4].Value;
                    table.Columns.Add(new Column
                    {
                        Name = c.Groups[1].Value,
                        Type = c.Groups[2].Value.ToLowerInvariant(),
                        Length = length.Length == 0 ? 0 : length.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(length),
                        Nullable = !Regex.IsMatch(rest, @"NOT\s+NULL", RegexOptions.IgnoreCase),
                        Identity = Regex.IsMatch(rest, "IDENTITY", RegexOptions.IgnoreCase)
                    });
                }
                tables[table.Name] = table;
            }
            return tables;
        }

        // "[dbo].[tblX]", "dbo.tblX", "tblX" -> "tblX".
        public static string BareName(string name)
        {
            string[] parts = name.Replace("[", "").Replace("]", "").Replace("\"", "").Split('.');
            return parts[parts.Length - 1].Trim();
        }

        // Splits a column list at the commas that are not inside parentheses.
        static IEnumerable<string> SplitTopLevel(string body)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < body.Length; i++)
            {
                if (body[i] == '(') depth++;
                else if (body[i] == ')') depth--;
                else if (body[i] == ',' && depth == 0)
                {
                    yield return body.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return body.Substring(start);
        }
    }
}
