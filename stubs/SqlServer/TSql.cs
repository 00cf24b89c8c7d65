// Part of the SQL Server stand-in: runs the T-SQL that the site and db/schema.sql send on SQLite.
// Control flow (BEGIN/END, IF/ELSE, DECLARE, SET, SELECT @var =, RETURN, stored procedures, EXEC,
// sp_executesql) is interpreted here; each other statement is translated to SQLite, with T-SQL
// variables bound as parameters. Text columns are created COLLATE NOCASE, as SQL Server compares them.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

class SqlResult
{
    public List<string> Columns;
    public List<string> Types;
    public List<object[]> Rows = new List<object[]>();
    public ushort Command;
    public long Count;
}

record Token(char Kind, string Text)
{
    public bool Is(string word) => (Kind == 'w' || Kind == 'o') && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
}

abstract class Stmt { }
class Block : Stmt { public List<Stmt> Items = new List<Stmt>(); }
class IfStmt : Stmt { public List<Token> Cond; public Stmt Then, Else; }
class Simple : Stmt { public List<Token> Tokens; }

class Procedure
{
    public List<(string Name, string Type, List<Token> Default)> Params = new();
    public List<Stmt> Body;
}

class Scope
{
    public Dictionary<string, object> Vars;
    public Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase);
    public List<SqlResult> Results;
}

class ReturnException : Exception { }

class TSqlEngine
{
    static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase)
    { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "BEGIN", "END", "ELSE", "DECLARE", "SET", "EXEC", "EXECUTE", "CREATE", "ALTER", "DROP", "RETURN", "PRINT" };
    readonly SqliteConnection db;
    readonly Dictionary<string, Procedure> procedures = new(StringComparer.OrdinalIgnoreCase);

    public TSqlEngine(string connectionString)
    {
        db = new SqliteConnection(connectionString);
        db.Open();
    }

    public static IEnumerable<string> SplitGo(string script)
    {
        var batch = new StringBuilder();
        foreach (var line in script.Split('\n'))
        {
            // Only a line that reads exactly GO splits batches; GO followed by a count, which SQL
            // Server tools treat as a repeat count, stays in the batch text.
            if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase)) { yield return batch.ToString(); batch.Clear(); }
            else batch.Append(line).Append('\n');
        }
        if (batch.ToString().Trim() != "") yield return batch.ToString();
    }

    public List<SqlResult> Run(string sql, Dictionary<string, object> vars)
    {
        lock (db)
        {
            var scope = new Scope { Vars = vars, Results = new List<SqlResult>() };
            RunBatch(sql, scope);
            return scope.Results;
        }
    }

    void RunBatch(string sql, Scope scope)
    {
        var tokens = Lex(sql);
        if (tokens.Count > 2 && tokens[0].Is("CREATE") && (tokens[1].Is("PROCEDURE") || tokens[1].Is("PROC")))
        {
            DefineProcedure(tokens);
            return;
        }
        int pos = 0;
        var statements = new List<Stmt>();
        while (pos < tokens.Count) { var s = Parse(tokens, ref pos); if (s != null) statements.Add(s); }
        try { foreach (var s in statements) Exec(s, scope); }
        catch (ReturnException) { }
    }

    // ---------- lexer ----------
    static List<Token> Lex(string s)
    {
        var list = new List<Token>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; continue; }
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
            {
                i += c == '\'' ? 1 : 2;
                var sb = new StringBuilder();
                while (true)
                {
                    if (i >= s.Length) throw new Exception("Unclosed quotation mark after the character string '" + sb + "'.");
                    if (s[i] == '\'')
                    {
                        if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(s[i++]);
                }
                list.Add(new Token('q', sb.ToString()));
                continue;
            }
            if (c == '[')
            {
                int e = s.IndexOf(']', i);
                while (e + 1 < s.Length && s[e + 1] == ']') e = s.IndexOf(']', e + 2);
                list.Add(new Token('i', s.Substring(i, e - i + 1)));
                i = e + 1;
                continue;
            }
            if (c == '@' || c == '_' || c == '#' || char.IsLetter(c))
            {
                int start = i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                list.Add(new Token(c == '@' ? 'v' : 'w', s.Substring(start, i - start)));
                continue;
            }
            if (char.IsDigit(c))
            {
                int start = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                list.Add(new Token('n', s.Substring(start, i - start)));
                continue;
            }
            string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
            if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||") { list.Add(new Token('o', two)); i += 2; continue; }
            list.Add(new Token('o', c.ToString()));
            i++;
        }
        return list;
    }

    // ---------- parser ----------
    static Stmt Parse(List<Token> t, ref int pos)
    {
        while (pos < t.Count && t[pos].Is(";")) pos++;
        if (pos >= t.Count) return null;
        if (t[pos].Is("BEGIN"))
        {
            pos++;
            var block = new Block();
            while (pos < t.Count && !t[pos].Is("END"))
            {
                var s = Parse(t, ref pos);
                if (s != null) block.Items.Add(s);
                while (pos < t.Count && t[pos].Is(";")) pos++;
            }
            pos++;
            return block;
        }
        if (t[pos].Is("IF"))
        {
            pos++;
            var stmt = new IfStmt { Cond = Collect(t, ref pos, "IF") };
            stmt.Then = Parse(t, ref pos);
            while (pos < t.Count && t[pos].Is(";")) pos++;
            if (pos < t.Count && t[pos].Is("ELSE")) { pos++; stmt.Else = Parse(t, ref pos); }
            return stmt;
        }
        var first = t[pos++];
        var tokens = Collect(t, ref pos, first.Text.ToUpperInvariant());
        tokens.Insert(0, first);
        return new Simple { Tokens = tokens };
    }

    static List<Token> Collect(List<Token> t, ref int pos, string kind)
    {
        var list = new List<Token>();
        int depth = 0, caseDepth = 0;
        bool sawValues = false, sawSelect = false, sawSet = false;
        for (; pos < t.Count; pos++)
        {
            var tok = t[pos];
            if (tok.Is("(")) depth++;
            else if (tok.Is(")")) depth--;
            else if (tok.Is("CASE")) caseDepth++;
            else if (tok.Is("END") && caseDepth > 0) { caseDepth--; list.Add(tok); continue; }
            else if (tok.Is("VALUES")) sawValues = true;
            else if (tok.Is(";") && depth == 0) { pos++; break; }
            else if (tok.Kind == 'w' && depth == 0 && caseDepth == 0 && Starts.Contains(tok.Text))
            {
                if (tok.Is("SELECT"))
                {
                    if (kind == "INSERT" && !sawValues && !sawSelect) { sawSelect = true; list.Add(tok); continue; }
                    var prev = list.Count > 0 ? list[^1] : null;
                    if (prev != null && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"))) { list.Add(tok); continue; }
                }
                if (tok.Is("SET") && kind == "UPDATE" && !sawSet) { sawSet = true; list.Add(tok); continue; }
                break;
            }
            list.Add(tok);
        }
        return list;
    }

    static List<List<Token>> SplitCommas(List<Token> t, int start, int end)
    {
        var parts = new List<List<Token>> { new List<Token>() };
        int depth = 0;
        for (int i = start; i < end; i++)
        {
            if (t[i].Is("(")) depth++;
            if (t[i].Is(")")) depth--;
            if (t[i].Is(",") && depth == 0) { parts.Add(new List<Token>()); continue; }
            parts[^1].Add(t[i]);
        }
        return parts;
    }

    static string ProcName(string name) => name.Split('.').Last().Trim('[', ']');

    void DefineProcedure(List<Token> t)
    {
        int i = 2;
        var name = new StringBuilder();
        while (i < t.Count && (t[i].Kind == 'w' || t[i].Kind == 'i' || t[i].Is(".")) && !t[i].Is("AS")) name.Append(t[i++].Text);
        int asAt = i, depth = 0;
        for (; asAt < t.Count; asAt++)
        {
            if (t[asAt].Is("(")) depth++;
            if (t[asAt].Is(")")) depth--;
            if (depth == 0 && t[asAt].Is("AS")) break;
        }
        var proc = new Procedure();
        int from = i, to = asAt;
        if (from < to && t[from].Is("(")) { from++; to--; }
        if (from < to)
            foreach (var part in SplitCommas(t, from, to))
            {
                int eq = part.FindIndex(x => x.Is("="));
                var typeTokens = part.Skip(1).Take((eq < 0 ? part.Count : eq) - 1).Where(x => !x.Is("OUTPUT") && !x.Is("OUT"));
                proc.Params.Add((part[0].Text, string.Concat(typeTokens.Select(x => x.Text)), eq < 0 ? null : part.Skip(eq + 1).ToList()));
            }
        var body = new List<Stmt>();
        int pos = asAt + 1;
        while (pos < t.Count) { var s = Parse(t, ref pos); if (s != null) body.Add(s); }
        proc.Body = body;
        procedures[ProcName(name.ToString())] = proc;
    }

    // ---------- execution ----------
    void Exec(Stmt stmt, Scope scope)
    {
        switch (stmt)
        {
            case Block b:
                foreach (var s in b.Items) Exec(s, scope);
                break;
            case IfStmt f:
                if (Convert.ToInt64(Eval(new[] { new Token('w', "CASE"), new Token('w', "WHEN") }.Concat(f.Cond).Concat(Lex("THEN 1 ELSE 0 END")).ToList(), scope)) == 1)
                    Exec(f.Then, scope);
                else if (f.Else != null)
                    Exec(f.Else, scope);
                break;
            case Simple s:
                ExecSimple(s.Tokens, scope);
                break;
        }
    }

    void ExecSimple(List<Token> t, Scope scope)
    {
        var first = t[0];
        if (first.Is("DECLARE"))
        {
            foreach (var part in SplitCommas(t, 1, t.Count))
            {
                int eq = part.FindIndex(x => x.Is("="));
                scope.Types[part[0].Text] = string.Concat(part.Skip(1).Take((eq < 0 ? part.Count : eq) - 1).Select(x => x.Text));
                Assign(scope, part[0].Text, eq < 0 ? null : Eval(part.Skip(eq + 1).ToList(), scope));
            }
        }
        else if (first.Is("SET"))
        {
            if (t.Count > 2 && t[1].Kind == 'v' && t[2].Is("="))
                Assign(scope, t[1].Text, Eval(t.Skip(3).ToList(), scope));
        }
        else if (first.Is("RETURN")) throw new ReturnException();
        else if (first.Is("PRINT")) { }
        else if (first.Is("EXEC") || first.Is("EXECUTE")) ExecCall(t.Skip(1).ToList(), scope);
        else if (first.Kind == 'w' && !Starts.Contains(first.Text)) ExecCall(t, scope);
        else if (first.Is("SELECT") && IsAssignment(t, out int listStart)) SelectAssign(t, listStart, scope);
        else if (first.Is("CREATE") || first.Is("ALTER") || first.Is("DROP")) Run(TranslateDdl(t), null, null);
        else
        {
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var sql = Translate(t, scope, parameters);
            var result = Run(sql, parameters, scope);
            result.Command = first.Is("SELECT") ? (ushort)0xC1 : first.Is("INSERT") ? (ushort)0xC3 : first.Is("DELETE") ? (ushort)0xC4 : first.Is("UPDATE") ? (ushort)0xC5 : (ushort)0;
            scope.Results.Add(result);
        }
    }

    static int SkipTop(List<Token> t, int i)
    {
        if (i < t.Count && t[i].Is("DISTINCT")) i++;
        if (i < t.Count && t[i].Is("TOP")) i += t[i + 1].Is("(") ? 4 : 2;
        return i;
    }

    static bool IsAssignment(List<Token> t, out int listStart)
    {
        listStart = SkipTop(t, 1);
        return listStart + 1 < t.Count && t[listStart].Kind == 'v' && t[listStart + 1].Is("=");
    }

    void SelectAssign(List<Token> t, int listStart, Scope scope)
    {
        int fromAt = listStart, depth = 0;
        for (; fromAt < t.Count; fromAt++)
        {
            if (t[fromAt].Is("(")) depth++;
            if (t[fromAt].Is(")")) depth--;
            if (depth == 0 && t[fromAt].Is("FROM")) break;
        }
        var items = SplitCommas(t, listStart, fromAt);
        var query = t.Take(listStart).ToList();
        for (int i = 0; i < items.Count; i++)
        {
            if (i > 0) query.Add(new Token('o', ","));
            query.AddRange(items[i].Skip(2));
        }
        query.AddRange(t.Skip(fromAt));
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var result = Run(Translate(query, scope, parameters), parameters, scope);
        if (result.Rows.Count > 0)
            for (int i = 0; i < items.Count; i++) Assign(scope, items[i][0].Text, result.Rows[^1][i]);
    }

    void Assign(Scope scope, string name, object value)
    {
        scope.Types.TryGetValue(name, out var type);
        type = (type ?? "").ToUpperInvariant();
        if (value != null && (type.Contains("INT") || type.Contains("BIT")))
            value = value is string s ? (long.TryParse(s.Trim(), out long l) ? l : (object)(long)double.Parse(s, CultureInfo.InvariantCulture)) : Convert.ToInt64(value);
        else if (value != null && (type.Contains("CHAR") || type.Contains("TEXT")))
            value = Convert.ToString(value, CultureInfo.InvariantCulture);
        // Values are not cut to a declared length: a VARCHAR(5) variable keeps all of "abcdefgh",
        // where SQL Server truncates it to "abcde".
        scope.Vars[name] = value;
    }

    object Eval(List<Token> expr, Scope scope)
    {
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var result = Run("SELECT " + Translate(expr, scope, parameters), parameters, scope);
        return result.Rows.Count > 0 ? result.Rows[0][0] : null;
    }

    void ExecCall(List<Token> t, Scope scope)
    {
        if (t[0].Is("("))
        {
            var code = Eval(t.Skip(1).Take(t.Count - 2).ToList(), scope);
            RunBatch(Convert.ToString(code), new Scope { Vars = new(StringComparer.OrdinalIgnoreCase), Results = scope.Results });
            return;
        }
        int i = 0;
        // The @r in EXEC @r = proc is skipped and never set, whereas SQL Server stores the
        // procedure's RETURN value in it; this stub also drops the value given to RETURN.
        if (t[0].Kind == 'v' && t.Count > 1 && t[1].Is("=")) i = 2;
        var name = new StringBuilder();
        while (i < t.Count && (t[i].Kind == 'w' || t[i].Kind == 'i' || t[i].Is("."))) name.Append(t[i++].Text);
        var positional = new List<object>();
        var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (i < t.Count)
            foreach (var arg in SplitCommas(t, i, t.Count))
            {
                // OUTPUT is removed and arguments are passed by value only, so changes made inside
                // the procedure never reach the caller's variable, unlike in SQL Server.
                var expr = arg.Where(x => !x.Is("OUTPUT") && !x.Is("OUT")).ToList();
                if (expr.Count > 2 && expr[0].Kind == 'v' && expr[1].Is("=")) named[expr[0].Text] = Eval(expr.Skip(2).ToList(), scope);
                else positional.Add(Eval(expr, scope));
            }
        var proc = ProcName(name.ToString());
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            // The parameter-definition string of sp_executesql is ignored, so the named values
            // become variables without declared types and no type conversion is applied to them.
            RunBatch(Convert.ToString(positional[0]), new Scope { Vars = named, Results = scope.Results });
            return;
        }
        Call(proc, positional, named, scope.Results);
    }

    void Call(string name, List<object> positional, Dictionary<string, object> named, List<SqlResult> results)
    {
        if (!procedures.TryGetValue(name, out var proc)) throw new Exception("Could not find stored procedure '" + name + "'.");
        var scope = new Scope { Vars = new(StringComparer.OrdinalIgnoreCase), Results = results };
        for (int i = 0; i < proc.Params.Count; i++)
        {
            var (pname, ptype, pdefault) = proc.Params[i];
            scope.Types[pname] = ptype;
            object value;
            if (!named.TryGetValue(pname, out value))
            {
                if (i < positional.Count) value = positional[i];
                else if (pdefault != null) value = Eval(pdefault, scope);
                else throw new Exception("Procedure or function '" + name + "' expects parameter '" + pname + "', which was not supplied.");
            }
            Assign(scope, pname, value);
        }
        try { foreach (var s in proc.Body) Exec(s, scope); }
        catch (ReturnException) { }
    }

    SqlResult Run(string sql, Dictionary<string, object> parameters, Scope scope)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        if (parameters != null)
            foreach (var p in parameters) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
        using var reader = cmd.ExecuteReader();
        var result = new SqlResult();
        if (reader.FieldCount > 0)
        {
            result.Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            result.Types = Enumerable.Range(0, reader.FieldCount).Select(i => { try { return reader.GetDataTypeName(i); } catch { return ""; } }).ToList();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                result.Rows.Add(row);
            }
            result.Count = result.Rows.Count;
        }
        else result.Count = reader.RecordsAffected;
        return result;
    }

    // ---------- translation to SQLite ----------
    static void Args(List<Token> t, ref int i, out List<List<Token>> args)
    {
        int start = i + 1, depth = 0;
        for (i = start; i < t.Count; i++)
        {
            if (t[i].Is("(")) depth++;
            if (t[i].Is(")")) { if (depth == 0) break; depth--; }
        }
        args = SplitCommas(t, start, i);
    }

    static string Translate(List<Token> t, Scope scope, Dictionary<string, object> parameters)
    {
        var sb = new StringBuilder();
        var limits = new Dictionary<int, string>();
        int depth = 0;
        for (int i = 0; i < t.Count; i++)
        {
            var tok = t[i];
            string text = tok.Text;
            bool next(string w) => i + 1 < t.Count && t[i + 1].Is(w);
            if (tok.Kind == 'q') text = "'" + tok.Text.Replace("'", "''") + "'";
            else if (tok.Kind == 'v')
            {
                if (!scope.Vars.TryGetValue(tok.Text, out var value)) throw new Exception("Must declare the scalar variable \"" + tok.Text + "\".");
                parameters[tok.Text] = value;
            }
            else if (tok.Is("dbo") && next(".")) { i++; continue; }
            else if ((tok.Is("GETDATE") || tok.Is("SCOPE_IDENTITY")) && next("("))
            {
                i += 2;
                // GETDATE gives local time as text to the second, with no fraction as in SQL
                // Server's datetime; last_insert_rowid is the last row inserted on the connection,
                // not limited to the current scope as SCOPE_IDENTITY is.
                text = tok.Is("GETDATE") ? "(datetime('now','localtime'))" : "last_insert_rowid()";
            }
            else if (tok.Is("ISNULL")) text = "IFNULL";
            else if (tok.Is("INFORMATION_SCHEMA") && i + 2 < t.Count && t[i + 2].Is("COLUMNS"))
            {
                i += 2;
                text = "(SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')";
            }
            else if ((tok.Is("DATEDIFF") || tok.Is("CONVERT")) && next("("))
            {
                i++;
                Args(t, ref i, out var args);
                if (tok.Is("DATEDIFF"))
                    text = "CAST(julianday(date(" + Translate(args[2], scope, parameters) + ")) - julianday(date(" + Translate(args[1], scope, parameters) + ")) AS INTEGER)";
                else
                {
                    string type = args[0][0].Text.ToUpperInvariant(), value = Translate(args[1], scope, parameters);
                    // Any style argument is ignored, and every target type other than DATE or an
                    // INT type becomes TEXT; for example, CONVERT(DECIMAL(10,2), x) gives text.
                    text = type == "DATE" ? "date(" + value + ")" : type.Contains("INT") ? "CAST(" + value + " AS INTEGER)" : "CAST(" + value + " AS TEXT)";
                }
            }
            else if (tok.Is("TOP") && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT")))
            {
                bool paren = next("(");
                var count = paren ? t[i + 2] : t[i + 1];
                limits[depth] = count.Kind == 'v' ? Translate(new List<Token> { count }, scope, parameters) : count.Text;
                i += paren ? 3 : 1;
                continue;
            }
            else if (tok.Is("+"))
            {
                bool IsText(Token x) => x.Kind == 'q' || (x.Kind == 'v' && scope.Vars.TryGetValue(x.Text, out var v) && v is string);
                // Concatenation is chosen only when a neighbouring token is a string literal or a
                // string variable; two text columns joined with + are added as numbers by SQLite,
                // whereas SQL Server concatenates them.
                if ((i > 0 && IsText(t[i - 1])) || (i + 1 < t.Count && IsText(t[i + 1]))) text = "||";
            }
            else if (tok.Is("(")) depth++;
            else if (tok.Is(")"))
            {
                if (limits.Remove(depth, out var limit)) sb.Append(" LIMIT ").Append(limit);
                depth--;
            }
            if (sb.Length > 0 && !tok.Is(".") && !(i > 0 && t[i - 1].Is("."))) sb.Append(' ');
            sb.Append(text);
        }
        if (limits.Remove(0, out var last)) sb.Append(" LIMIT ").Append(last);
        return sb.ToString();
    }

    static string TranslateDdl(List<Token> t)
    {
        var noVars = new Scope { Vars = new(StringComparer.OrdinalIgnoreCase) };
        var p = new Dictionary<string, object>();
        if (t[0].Is("ALTER") && t.Count > 4 && t[3].Is("ADD"))
            return Translate(t.Take(3).ToList(), noVars, p) + " ADD COLUMN " + Column(t.Skip(4).ToList());
        if (!(t[0].Is("CREATE") && t[1].Is("TABLE"))) return Translate(t, noVars, p);
        int open = t.FindIndex(x => x.Is("("));
        var columns = SplitCommas(t, open + 1, t.Count - 1);
        return Translate(t.Take(open).ToList(), noVars, p) + " (" + string.Join(", ", columns.Select(Column)) + ")";
    }

    static string Column(List<Token> c)
    {
        var noVars = new Scope { Vars = new(StringComparer.OrdinalIgnoreCase) };
        var p = new Dictionary<string, object>();
        if (c[0].Is("CONSTRAINT") || c[0].Is("PRIMARY") || c[0].Is("UNIQUE") || c[0].Is("FOREIGN")) return Translate(c, noVars, p);
        string type = c[1].Text.ToUpperInvariant();
        int i = 2;
        if (i < c.Count && c[i].Is("(")) { while (!c[i].Is(")")) i++; i++; }
        var rest = c.Skip(i).ToList();
        int identity = rest.FindIndex(x => x.Is("IDENTITY"));
        if (identity >= 0)
            return c[0].Text + " INTEGER PRIMARY KEY AUTOINCREMENT";
        // SQLite NOCASE folds only ASCII letters and compares trailing spaces, whereas SQL
        // Server's case-insensitive collations fold other letters too and ignore trailing spaces.
        string sqliteType = type.Contains("CHAR") || type.Contains("TEXT") ? type + " COLLATE NOCASE" : string.Concat(c.Skip(1).Take(i - 1).Select(x => x.Text));
        return c[0].Text + " " + sqliteType + (rest.Count > 0 ? " " + Translate(rest, noVars, p) : "");
    }
}
