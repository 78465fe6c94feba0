// Stand-in for the report engine's private expression members of Field (Izenda.AdHoc), which can't be had
// here: only what the plug-in's Driver.FormattedCoefficient reaches by reflection, plainly. An expression is
// parsed into a list of items, each with its type; the passes below type them one after the other.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Izenda.AdHoc.Database;

namespace Izenda.AdHoc
{
    public partial class Field
    {
        const int Undefined = 0, Number = 1, Text = 2, Function = 3, FieldName = 4, Symbol = 5;

        static readonly string[] KeyWords = { "SELECT", "INSERT", "DELETE", "DROP", "UPDATE", "TABLE", "FROM", "WHERE", "AS", "DISTINCT",
            "CASE", "WHEN", "THEN", "ELSE", "END", "AND", "OR", "NOT", "NULL", "IS", "IN", "LIKE", "BETWEEN" };

        /// <summary>The expression as SQL, once the driver has formatted it; the report selects it in place of the column.</summary>
        internal string _formattedCoefficient;

        private Dictionary<string, Column> FieldsFromExpressions;

        private bool _CoeffWithDivision;

        private bool ExpressionHasAggregateFunction;

        /// <summary>One item of a parsed expression: its text, its type and the white space before it.</summary>
        private class ExpressionItem
        {
            public string Text;
            public int Type;
            public string Space;
        }

        /// <summary>Replaces each function name (a word before "(", outside quotes and brackets) by #n#, kept in func.</summary>
        private static string ConcealFunctions(string source, Dictionary<string, string> func)
        {
            var result = new StringBuilder();
            for (int i = 0; i < source.Length;)
            {
                char c = source[i];
                int end = i + 1;
                if (c == '\'' || c == '"' || c == '[')
                {
                    end = source.IndexOf(c == '[' ? ']' : c, i + 1) + 1;
                    if (end == 0) end = source.Length;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (end < source.Length && (char.IsLetterOrDigit(source[end]) || source[end] == '_')) end++;
                    int next = end;
                    while (next < source.Length && char.IsWhiteSpace(source[next])) next++;
                    if (next < source.Length && source[next] == '(' && (i == 0 || source[i - 1] != '.'))
                    {
                        string key = "#" + func.Count.ToString(CultureInfo.InvariantCulture) + "#";
                        func[key] = source.Substring(i, end - i).ToUpperInvariant();
                        result.Append(key);
                        i = end;
                        continue;
                    }
                }
                result.Append(source, i, end - i);
                i = end;
            }
            return result.ToString();
        }

        /// <summary>
        /// Parses the expression from start into items: concealed functions (between two symbols), bracketed or quoted
        /// names, text values, {0}, words, numbers and symbols. iterator, the engine's count of the parts found before
        /// start, is not needed here.
        /// </summary>
        private static List<ExpressionItem> FindNextSymbol(string source, int start, string symbol, int iterator)
        {
            var items = new List<ExpressionItem>();
            for (int i = start; i < source.Length;)
            {
                int from = i;
                while (i < source.Length && char.IsWhiteSpace(source[i])) i++;
                if (i == source.Length) break;
                string space = source.Substring(from, i - from);
                char c = source[i];
                int end = i + 1, type = Undefined;
                if (string.CompareOrdinal(source, i, symbol, 0, symbol.Length) == 0)
                {
                    end = source.IndexOf(symbol, i + symbol.Length, StringComparison.Ordinal) + symbol.Length;
                }
                else if (c == '[')
                {
                    do end = source.IndexOf(']', end) + 1;
                    while (end > 0 && end + 1 < source.Length && source[end] == '.' && source[end + 1] == '[');
                }
                else if (c == '"' || c == '\'' || c == '{')
                {
                    end = source.IndexOf(c == '{' ? '}' : c, i + 1) + 1;
                    while (c == '\'' && end > 0 && end < source.Length && source[end] == '\'') end = source.IndexOf('\'', end + 1) + 1;
                    type = c == '\'' ? Text : c == '{' ? FieldName : Undefined;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '.')
                {
                    while (end < source.Length && (char.IsLetterOrDigit(source[end]) || source[end] == '_' || source[end] == '.')) end++;
                }
                else
                {
                    end = i + (Regex.IsMatch(source.Substring(i), "^(<=|>=|<>|!=)") ? 2 : 1);
                    type = Symbol;
                }
                if (end <= i) throw new ArgumentException(source.Substring(i));
                items.Add(new ExpressionItem { Text = source.Substring(i, end - i), Type = type, Space = space });
                i = end;
            }
            return items;
        }

        /// <summary>Whether the expression divides.</summary>
        private static bool TakeCareOfDivision(List<ExpressionItem> part) => part.Any(item => item.Type == Symbol && item.Text == "/");

        /// <summary>Concealed functions and key words become functions, the key words in upper case.</summary>
        private static void FindAllFunction(List<ExpressionItem> part)
        {
            foreach (ExpressionItem item in part.Where(item => item.Type == Undefined))
            {
                if (Regex.IsMatch(item.Text, "^#\\d+#$") || KeyWords.Contains(item.Text.ToUpperInvariant()))
                {
                    item.Type = Function;
                    item.Text = item.Text.ToUpperInvariant();
                }
            }
        }

        /// <summary>Names in brackets ("[" for [ ]) or quotes become fields, without their brackets or quotes.</summary>
        private static void FindPossibleFields(List<ExpressionItem> part, char bracket)
        {
            foreach (ExpressionItem item in part.Where(item => item.Type == Undefined && item.Text[0] == bracket))
            {
                item.Type = FieldName;
                item.Text = bracket == '[' ? item.Text.Replace("[", "").Replace("]", "") : item.Text.Trim(bracket);
            }
        }

        /// <summary>
        /// Checks that the parentheses close, then joins AS with the type name after it and DISTINCT with the field after
        /// it into one field each.
        /// </summary>
        private static void FindLeftRightFields(List<ExpressionItem> part)
        {
            int depth = 0;
            foreach (ExpressionItem item in part.Where(item => item.Type == Symbol && depth >= 0))
            {
                depth += item.Text == "(" ? 1 : item.Text == ")" ? -1 : 0;
            }
            if (depth != 0)
            {
                throw new ArgumentException(depth > 0 ? "(" : ")");
            }
            for (int i = part.Count - 2; i >= 0; i--)
            {
                ExpressionItem item = part[i], next = part[i + 1];
                if ((item.Text == "AS" && item.Type == Function && next.Type == Undefined) || (item.Text == "DISTINCT" && item.Type == Function && next.Type == FieldName))
                {
                    next.Text = item.Text + " " + next.Text.ToUpperInvariant();
                    next.Type = FieldName;
                    next.Space = item.Space;
                    part.RemoveAt(i);
                }
            }
        }

        /// <summary>A word becomes a field; what starts with a digit or a dot must be a number.</summary>
        private static void FindNotNumericFields(List<ExpressionItem> part)
        {
            foreach (ExpressionItem item in part.Where(item => item.Type == Undefined))
            {
                if (!char.IsDigit(item.Text[0]) && item.Text[0] != '.')
                {
                    item.Type = FieldName;
                }
                else if (!decimal.TryParse(item.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number))
                {
                    throw new ArgumentException(item.Text);
                }
            }
        }

        private static void MarkAllOtherAsNumber(List<ExpressionItem> part)
        {
            foreach (ExpressionItem item in part.Where(item => item.Type == Undefined)) item.Type = Number;
        }

        /// <summary>Text values are written between the driver's text brackets.</summary>
        private static void FixTextValues(List<ExpressionItem> part, string textBracket)
        {
            foreach (ExpressionItem item in part.Where(item => item.Type == Text))
            {
                item.Text = textBracket + item.Text.Substring(1, item.Text.Length - 2).Replace("''", "'").Replace(textBracket, textBracket + textBracket) + textBracket;
            }
        }

        /// <summary>Two values with only white space between them (no operator) are refused; AS and its type are one.</summary>
        private static void FindNonTextWithSpaces(List<ExpressionItem> part)
        {
            for (int i = 1; i < part.Count; i++)
            {
                bool value = part[i - 1].Type == Number || part[i - 1].Type == FieldName || part[i - 1].Type == Text;
                if (value && (part[i].Type == Number || (part[i].Type == FieldName && !part[i].Text.StartsWith("AS ", StringComparison.Ordinal))))
                {
                    throw new ArgumentException(part[i].Text);
                }
            }
        }

        private static void UnveilFunctions(List<ExpressionItem> part, Dictionary<string, string> func)
        {
            foreach (ExpressionItem item in part.Where(item => item.Type == Function && func.ContainsKey(item.Text))) item.Text = func[item.Text];
        }

        /// <summary>The texts of the items of a type: 3 the functions and key words, 4 the fields.</summary>
        private static List<string> GetAllItemByType(List<ExpressionItem> part, int type) =>
            part.Where(item => item.Type == type).Select(item => item.Text).ToList();

        private static List<string> GetAllowedFunctions() => new List<string>
        {
            "ABS", "AVG", "CAST", "CEILING", "COALESCE", "CONVERT", "COUNT", "DATEADD", "DATEDIFF", "DATEPART", "DAY", "FLOOR", "GETDATE",
            "ISNULL", "LEFT", "LEN", "LOWER", "LTRIM", "MAX", "MIN", "MONTH", "NULLIF", "POWER", "RIGHT", "ROUND", "RTRIM", "SQRT",
            "SUBSTRING", "SUM", "UPPER", "YEAR"
        };

        /// <summary>
        /// The expression as SQL: each field replaced by what correct gives (then by its full name from names, when
        /// fullNames is set), {0} by the field's own column.
        /// </summary>
        private static string ExpressionToString(List<ExpressionItem> part, Dictionary<string, string> correct, Dictionary<string, string> names, Field field, bool fullNames)
        {
            var result = new StringBuilder();
            foreach (ExpressionItem item in part)
            {
                string text = item.Text;
                if (item.Type == FieldName && correct.TryGetValue(text, out string sql))
                {
                    text = fullNames && names.TryGetValue(sql, out string fullName) ? fullName : sql;
                }
                result.Append(item.Space).Append(text == "{0}" ? field.SelectedColumn : text);
            }
            return result.ToString();
        }
    }
}
