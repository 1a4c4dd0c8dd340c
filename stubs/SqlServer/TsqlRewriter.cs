// STAND-IN for Microsoft SQL Server, part 2 of 2: rewrites the T-SQL forms that the project's queries use
// into PostgreSQL, by form (never by matching whole queries). Each GP database is a PostgreSQL schema; the
// session's search_path points at the current one, so dbo.T is T and [DB].dbo.T is db.T.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zalvario.Stubs.SqlServer
{
    public class Rewritten
    {
        // set @v = expr, each as a PostgreSQL "select expr", run in order before the query
        public List<KeyValuePair<string, string>> Sets = new List<KeyValuePair<string, string>>();
        public string Query;
        // lower-case column name -> the spelling the query gave it
        public Dictionary<string, string> Aliases = new Dictionary<string, string>();
    }

    public static class TsqlRewriter
    {
        private enum Kind { Word, Str, Num, Param, Punct, Raw, Group }

        private class Node
        {
            public Kind Kind;
            public string Text;
            public List<Node> Items;
            public Node(Kind kind, string text) { Kind = kind; Text = text; }
            public bool Is(string word) => Kind == Kind.Word && string.Equals(Text, word, System.StringComparison.OrdinalIgnoreCase);
        }

        public static Rewritten Rewrite(string tsql)
        {
            var result = new Rewritten();
            int pos = 0;
            var top = Group(Tokenize(tsql, result.Aliases), ref pos);

            // declare @v type / set @v = expr ahead of the query
            var declared = new Dictionary<string, List<Node>>(System.StringComparer.OrdinalIgnoreCase);
            var sets = new List<KeyValuePair<string, List<Node>>>();
            int i = 0;
            // Only DECLARE @v type and SET @v = expr at the very start of a batch are lifted out.
            // DECLARE with an initial value, or with several variables in one DECLARE, is not
            // handled here, though T-SQL allows both.
            while (i < top.Count && (top[i].Is("declare") || top[i].Is("set")))
            {
                var name = top[i + 1].Text;
                if (top[i].Is("declare"))
                {
                    var type = new List<Node> { top[i + 2] };
                    i += 3;
                    if (i < top.Count && top[i].Kind == Kind.Group) type.Add(top[i++]);
                    declared[name] = type;
                    continue;
                }
                i += 3;
                int start = i;
                while (i < top.Count && !(top[i].Is("select") || top[i].Is("with") || top[i].Is("declare") || top[i].Is("set"))) i++;
                sets.Add(new KeyValuePair<string, List<Node>>(name, top.GetRange(start, i - start)));
            }
            foreach (var set in sets)
            {
                var expr = new List<Node> { new Node(Kind.Word, "select") };
                expr.AddRange(set.Value);
                result.Sets.Add(new KeyValuePair<string, string>(set.Key.TrimStart('@'), Emit(Transform(expr, declared, result.Aliases))));
            }
            result.Query = Emit(Transform(top.GetRange(i, top.Count - i), declared, result.Aliases));
            return result;
        }

        private static List<Node> Tokenize(string sql, Dictionary<string, string> aliases)
        {
            var tokens = new List<Node>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '\'')
                {
                    i++;
                    while (i < sql.Length && !(sql[i] == '\'' && (i + 1 >= sql.Length || sql[i + 1] != '\''))) i += sql[i] == '\'' ? 2 : 1;
                    tokens.Add(new Node(Kind.Str, sql.Substring(start, ++i - start)));
                }
                else if (c == '[')
                {
                    i = sql.IndexOf(']', i) + 1;
                    var name = sql.Substring(start + 1, i - start - 2);
                    if (!aliases.ContainsKey(name.ToLowerInvariant())) aliases[name.ToLowerInvariant()] = name;
                    // Bracketed names are lower-cased here, while T-SQL keeps their case. Aliases
                    // keeps the first spelling seen, so result columns can be named back as the
                    // query wrote them.
                    tokens.Add(new Node(Kind.Word, "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\""));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$' || sql[i] == '#' || sql[i] == '@')) i++;
                    tokens.Add(new Node(c == '@' ? Kind.Param : Kind.Word, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    tokens.Add(new Node(Kind.Num, sql.Substring(start, i - start)));
                }
                else
                {
                    var two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                    i += two == "<>" || two == "!=" || two == ">=" || two == "<=" ? 2 : 1;
                    tokens.Add(new Node(Kind.Punct, sql.Substring(start, i - start)));
                }
            }
            return tokens;
        }

        // Nests the tokens by parentheses: a Group node holds what stands between "(" and ")"
        private static List<Node> Group(List<Node> tokens, ref int pos)
        {
            var list = new List<Node>();
            while (pos < tokens.Count)
            {
                var t = tokens[pos++];
                if (t.Kind == Kind.Punct && t.Text == ")") break;
                if (t.Kind == Kind.Punct && t.Text == "(") list.Add(new Node(Kind.Group, null) { Items = Group(tokens, ref pos) });
                else list.Add(t);
            }
            return list;
        }

        private static List<Node> Transform(List<Node> list, Dictionary<string, List<Node>> declared, Dictionary<string, string> aliases)
        {
            var output = new List<Node>();
            string limit = null;
            for (int i = 0; i < list.Count; i++)
            {
                var n = list[i];
                var next = i + 1 < list.Count ? list[i + 1] : null;
                if (n.Kind == Kind.Group)
                    output.Add(new Node(Kind.Group, null) { Items = Transform(n.Items, declared, aliases) });
                else if (n.Is("dbo") && next != null && next.Text == ".")
                    i++;
                else if (n.Is("information_schema") && next != null && next.Text == "." && list[i + 2].Is("tables"))
                {
                    // Here a table_name column over the current schema's tables is all that is
                    // offered, while SQL Server's INFORMATION_SCHEMA.TABLES also has catalog,
                    // schema and type columns.
                    output.Add(new Node(Kind.Raw, "(select table_name::text collate public.ci as table_name from information_schema.tables where table_schema = current_schema()) tables"));
                    i += 2;
                }
                else if (n.Is("system_user"))
                    output.Add(new Node(Kind.Raw, "session_user::text"));
                else if (n.Is("isnull") && next?.Kind == Kind.Group)
                    output.Add(new Node(Kind.Word, "coalesce"));
                else if (n.Is("convert") && next?.Kind == Kind.Group)
                {
                    var args = Split(Transform(next.Items, declared, aliases));
                    var expr = new List<Node>(args[1]);
                    // Of CONVERT's styles, only 101 changes the result here, giving MM/DD/YYYY
                    // text. Any other style is dropped and the value is simply cast, while SQL
                    // Server applies each style.
                    if (args.Count > 2 && args[2][0].Text == "101")
                    {
                        output.Add(new Node(Kind.Word, "to_char"));
                        expr.Add(new Node(Kind.Raw, ", 'MM/DD/YYYY'"));
                    }
                    else
                    {
                        output.Add(new Node(Kind.Word, "cast"));
                        expr.Add(new Node(Kind.Word, "as"));
                        expr.AddRange(args[0]);
                    }
                    output.Add(new Node(Kind.Group, null) { Items = expr });
                    i++;
                }
                else if (n.Is("like"))
                {
                    // T-SQL's LIKE ignores the trailing blanks of the matched char value; PostgreSQL's doesn't
                    int start = output.Count - 1;
                    while (start >= 2 && output[start - 1].Text == ".") start -= 2;
                    var operand = output.GetRange(start, output.Count - start);
                    output.RemoveRange(start, operand.Count);
                    output.Add(new Node(Kind.Word, "rtrim"));
                    output.Add(new Node(Kind.Group, null) { Items = operand });
                    output.Add(n);
                }
                else if (n.Kind == Kind.Punct && n.Text == "+" && (output.LastOrDefault()?.Kind == Kind.Str || next?.Kind == Kind.Str))
                    output.Add(new Node(Kind.Raw, "||"));
                else if (n.Is("top") && output.LastOrDefault()?.Is("select") == true)
                    limit = list[++i].Text;
                else if ((n.Is("cross") || n.Is("outer")) && next != null && next.Is("apply"))
                {
                    output.Add(new Node(Kind.Raw, n.Is("cross") ? "cross join lateral" : "left join lateral"));
                    output.Add(new Node(Kind.Group, null) { Items = Transform(list[i + 2].Items, declared, aliases) });
                    output.Add(list[i + 3]);
                    if (n.Is("outer")) output.Add(new Node(Kind.Raw, "on true"));
                    i += 3;
                }
                else if (n.Kind == Kind.Param && declared.TryGetValue(n.Text, out var type))
                {
                    var cast = new List<Node> { n, new Node(Kind.Word, "as") };
                    cast.AddRange(type);
                    output.Add(new Node(Kind.Word, "cast"));
                    output.Add(new Node(Kind.Group, null) { Items = cast });
                }
                else
                    output.Add(n);
            }
            if (limit != null) output.Add(new Node(Kind.Raw, "limit " + limit));
            return SelectListAliases(output, aliases);
        }

        // "alias = expr" items of a select list become "expr as alias"
        private static List<Node> SelectListAliases(List<Node> list, Dictionary<string, string> aliases)
        {
            var output = new List<Node>();
            int i = 0;
            while (i < list.Count)
            {
                output.Add(list[i]);
                if (!list[i++].Is("select")) continue;
                int end = i;
                while (end < list.Count && !list[end].Is("from")) end++;
                var items = Split(list.GetRange(i, end - i));
                for (int k = 0; k < items.Count; k++)
                {
                    var item = items[k];
                    if (k > 0) output.Add(new Node(Kind.Punct, ","));
                    if (item.Count > 2 && item[0].Kind == Kind.Word && item[1].Text == "=")
                    {
                        var name = item[0].Text.Trim('"');
                        if (!aliases.ContainsKey(name.ToLowerInvariant())) aliases[name.ToLowerInvariant()] = name;
                        output.AddRange(item.Skip(2));
                        output.Add(new Node(Kind.Word, "as \"" + name.ToLowerInvariant() + "\""));
                    }
                    else
                        output.AddRange(item);
                }
                i = end;
            }
            return output;
        }

        private static List<List<Node>> Split(List<Node> list)
        {
            var parts = new List<List<Node>> { new List<Node>() };
            foreach (var n in list)
            {
                if (n.Kind == Kind.Punct && n.Text == ",") parts.Add(new List<Node>());
                else parts[parts.Count - 1].Add(n);
            }
            return parts;
        }

        private static string Emit(List<Node> list)
        {
            var sb = new StringBuilder();
            string previous = null;
            foreach (var n in list)
            {
                var text = n.Kind == Kind.Group ? "(" + Emit(n.Items) + ")" : n.Text;
                if (previous != null && previous != "." && text != "." && text != ",") sb.Append(' ');
                sb.Append(text);
                previous = text;
            }
            return sb.ToString();
        }
    }
}
