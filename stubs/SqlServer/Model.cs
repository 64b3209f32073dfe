// STAND-IN for Microsoft SQL Server (see TdsServer.cs): the server's model and the statements run on
// it. The model (login, SERVERPROPERTY values, @@version, and the rows of sys.dm_os_sys_info,
// sys.configurations, sys.databases and sys.master_files) is loaded from an XML data file. Statements
// are recognised by their form: SELECT lists over those tables, sp_configure, RECONFIGURE, USE and
// ALTER DATABASE ... SET / MODIFY FILE. Anything else, or an unknown database, file, option, table
// or column, is a server error with SQL Server's number and message.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    public class SqlError : Exception
    {
        public int Number { get; }
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    public class ResultSet
    {
        public List<string> Columns = new List<string>();
        public List<object[]> Rows = new List<object[]>();
    }

    public class Model
    {
        const string Name = @"(\[(?:[^\]]|\]\])*\]|\w+)";
        const string Literal = @"N?'((?:[^']|'')*)'";
        static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

        /// <summary>ALTER DATABASE ... SET option: the sys.databases column it changes and the values
        /// it takes (COMPATIBILITY_LEVEL's values follow the server's version).</summary>
        static readonly Dictionary<string, string[]> SetOptions = new Dictionary<string, string[]>(Ci)
        {
            { "RECOVERY", new[] { "recovery_model_desc", "SIMPLE", "FULL", "BULK_LOGGED" } },
            { "PAGE_VERIFY", new[] { "page_verify_option_desc", "CHECKSUM", "TORN_PAGE_DETECTION", "NONE" } },
            { "COMPATIBILITY_LEVEL", new[] { "compatibility_level" } },
            { "AUTO_CREATE_STATISTICS", new[] { "is_auto_create_stats_on", "ON", "OFF" } },
            { "AUTO_UPDATE_STATISTICS", new[] { "is_auto_update_stats_on", "ON", "OFF" } },
            { "AUTO_UPDATE_STATISTICS_ASYNC", new[] { "is_auto_update_stats_async_on", "ON", "OFF" } },
            { "AUTO_CLOSE", new[] { "is_auto_close_on", "ON", "OFF" } },
            { "AUTO_SHRINK", new[] { "is_auto_shrink_on", "ON", "OFF" } },
        };

        public string Login, Password, Version;
        public Dictionary<string, object> Properties = new Dictionary<string, object>(Ci);
        public Dictionary<string, List<Dictionary<string, object>>> Tables = new Dictionary<string, List<Dictionary<string, object>>>(Ci);

        public int Major => int.Parse(Properties["ProductVersion"].ToString().Split('.')[0]);

        /// <summary>Attribute values: is_* columns are bits ("1"/"0"), whole numbers are int (or
        /// bigint), the rest are strings.</summary>
        public static Model Load(string path)
        {
            var x = XDocument.Load(path).Root;
            var m = new Model { Login = (string)x.Element("login").Attribute("name"), Password = (string)x.Element("login").Attribute("password"), Version = (string)x.Attribute("version") };
            foreach (var a in x.Element("serverproperty").Attributes())
                m.Properties[a.Name.LocalName] = Value(a);
            foreach (var t in x.Elements("table"))
                m.Tables[(string)t.Attribute("name")] = t.Elements("row").Select(r => r.Attributes().ToDictionary(a => a.Name.LocalName, Value, Ci)).ToList();
            return m;
        }

        static object Value(XAttribute a)
        {
            if (a.Name.LocalName.StartsWith("is_"))
                return a.Value == "1";
            if (int.TryParse(a.Value, out int i))
                return i;
            if (long.TryParse(a.Value, out long l))
                return l;
            return a.Value;
        }

        /// <summary>Splits a batch at the semicolons outside quotes and brackets.</summary>
        public static List<string> Split(string batch)
        {
            // Each piece between unquoted, unbracketed semicolons runs as one statement, so two
            // statements with no semicolon between them are read as one. SQL Server parses the
            // whole batch and needs no separator there.
            return Regex.Matches(batch, @"(?:'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|[^;'\[])+").Cast<Match>().Select(m => m.Value.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>Runs one statement; returns its result set, or null for a statement without one.</summary>
        public ResultSet Execute(string s)
        {
            Match m;
            if ((m = Match(s, @"^SELECT\s+(.*?)(?:\s+FROM\s+([\w.]+)(?:\s+(?:AS\s+)?(?!WITH\b|WHERE\b)\w+)?(?:\s+WITH\s*\(\s*NOLOCK\s*\))?(?:\s+WHERE\s+(\w+)\s+IN\s*\((.*)\))?)?$")).Success)
                return Select(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value);
            if ((m = Match(s, @"^EXEC(?:UTE)?\s+(?:sys\.)?sp_configure\s+" + Literal + @"\s*,\s*N?'?(-?\d+)'?$")).Success)
            {
                var rows = Tables["sys.configurations"];
                string name = m.Groups[1].Value.Replace("''", "'");
                var row = rows.FirstOrDefault(r => Ci.Equals(r["name"], name));
                if (row == null || (bool)row["is_advanced"] && !rows.Any(r => Ci.Equals(r["name"], "show advanced options") && (int)r["value_in_use"] == 1))
                    throw new SqlError(15123, "The configuration option '" + name + "' does not exist, or it may be an advanced option.");
                // Any integer is stored, whereas SQL Server rejects a value outside the option's
                // minimum and maximum.
                row["value"] = int.Parse(m.Groups[2].Value);
                return null;
            }
            if (Match(s, @"^RECONFIGURE(\s+WITH\s+OVERRIDE)?$").Success)
            {
                // Every value becomes value_in_use at once. On SQL Server, options that are not
                // dynamic keep the old value in use until a restart.
                Tables["sys.configurations"].ForEach(r => r["value_in_use"] = r["value"]);
                return null;
            }
            if ((m = Match(s, @"^USE\s+" + Name + "$")).Success)
            {
                // Only the existence of the database is checked. Unlike SQL Server, the current
                // database does not change, and TdsServer sends no database change for it.
                Database(m.Groups[1].Value, 911, "Database '{0}' does not exist. Make sure that the name is entered correctly.");
                return null;
            }
            if ((m = Match(s, @"^ALTER\s+DATABASE\s+" + Name + @"\s+SET\s+(\w+)\s*(?:=\s*)?(\w+)(?:\s+WITH\s+NO_WAIT)?$")).Success)
            {
                var db = AlteredDatabase(m.Groups[1].Value);
                string value = m.Groups[3].Value.ToUpperInvariant();
                if (!SetOptions.TryGetValue(m.Groups[2].Value, out var option))
                    throw new SqlError(102, "Incorrect syntax near '" + m.Groups[2].Value + "'.");
                // With Major 13 the allowed levels are 110, 120 and 130. SQL Server 13 and later
                // also accept lower levels, down to 100.
                var allowed = option.Length > 1 ? option.Skip(1) : Enumerable.Range(Major - 2, 3).Select(v => (v * 10).ToString());
                if (!allowed.Contains(value))
                    throw new SqlError(102, "Incorrect syntax near '" + m.Groups[3].Value + "'. " + m.Groups[2].Value + " takes " + string.Join(", ", allowed) + ".");
                db[option[0]] = option[0].StartsWith("is_") ? value == "ON" : option.Length == 1 ? int.Parse(value) : (object)value;
                return null;
            }
            if ((m = Match(s, @"^ALTER\s+DATABASE\s+" + Name + @"\s+MODIFY\s+FILE\s*\(\s*NAME\s*=\s*" + Literal + @"((?:\s*,\s*\w+\s*=\s*\w+%?)*)\s*\)$")).Success)
            {
                var db = AlteredDatabase(m.Groups[1].Value);
                string name = m.Groups[2].Value.Replace("''", "'");
                var file = Tables["sys.master_files"].FirstOrDefault(f => (int)f["database_id"] == (int)db["database_id"] && Ci.Equals(f["name"], name))
                    ?? throw new SqlError(5041, "MODIFY FILE failed. File '" + name + "' does not exist.");
                // Changes go to a copy first, so a statement with a bad option changes nothing.
                var changed = new Dictionary<string, object>(file, Ci);
                foreach (Match o in Regex.Matches(m.Groups[3].Value, @"(\w+)\s*=\s*(\w+%?)"))
                {
                    string option = o.Groups[1].Value.ToUpperInvariant(), value = o.Groups[2].Value.ToUpperInvariant();
                    var size = Regex.Match(value, @"^(\d+)(KB|MB|GB|%)?$");
                    if (option == "MAXSIZE" && value == "UNLIMITED")
                        changed["max_size"] = -1;
                    else if (option == "MAXSIZE" && size.Success && size.Groups[2].Value != "%")
                        changed["max_size"] = Pages(size);
                    else if (option == "FILEGROWTH" && size.Success)
                    {
                        changed["is_percent_growth"] = size.Groups[2].Value == "%";
                        changed["growth"] = size.Groups[2].Value == "%" ? int.Parse(size.Groups[1].Value) : Pages(size);
                    }
                    else
                        throw new SqlError(102, "Incorrect syntax near '" + o.Groups[1].Value + "'.");
                }
                foreach (var kv in changed)
                    file[kv.Key] = kv.Value;
                return null;
            }
            throw new SqlError(102, "Incorrect syntax near '" + s.Split(' ')[0] + "': the SQL Server stand-in does not know this statement.");
        }

        /// <summary>A size in 8 KB pages; a size without a unit is in MB.</summary>
        static int Pages(Match size)
        {
            string unit = size.Groups[2].Value;
            return (int)(long.Parse(size.Groups[1].Value) * (unit == "KB" ? 1 : unit == "GB" ? 1 << 20 : 1024) / 8);
        }

        Dictionary<string, object> AlteredDatabase(string name)
        {
            return Database(name, 5011, "User does not have permission to alter database '{0}', the database does not exist, or the database is not in a state that allows access checks.");
        }

        Dictionary<string, object> Database(string name, int number, string message)
        {
            name = name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
            return Tables["sys.databases"].FirstOrDefault(d => Ci.Equals(d["name"], name)) ?? throw new SqlError(number, string.Format(message, name));
        }

        ResultSet Select(string list, string table, string whereColumn, string inList)
        {
            List<Dictionary<string, object>> rows;
            if (table == "")
                rows = new List<Dictionary<string, object>> { new Dictionary<string, object>(Ci) };
            else if (!Tables.TryGetValue(table, out rows))
                throw new SqlError(208, "Invalid object name '" + table + "'.");
            // Versions 9 and 10 report memory in bytes, later versions in KB.
            if (Ci.Equals(table, "sys.dm_os_sys_info") && Major <= 10)
                rows = rows.Select(r =>
                {
                    var c = new Dictionary<string, object>(r, Ci) { ["physical_memory_in_bytes"] = Convert.ToInt64(r["physical_memory_kb"]) * 1024 };
                    c.Remove("physical_memory_kb");
                    return c;
                }).ToList();
            if (whereColumn != "")
            {
                var values = Regex.Matches(inList, Literal).Cast<Match>().Select(v => v.Groups[1].Value.Replace("''", "'")).ToList();
                // Values are matched as text, so a bit column reads True or False and IN ('1')
                // matches no row. SQL Server converts '1' to bit instead.
                rows = rows.Where(r => values.Contains(Column(r, whereColumn)?.ToString(), Ci)).ToList();
            }
            var result = new ResultSet();
            var expressions = new List<string>();
            foreach (Match item in Regex.Matches(list, @"(?:'(?:[^']|'')*'|\((?:[^()']|'(?:[^']|'')*')*\)|[^,'(])+"))
            {
                var alias = Match(item.Value.Trim(), @"^(.*?)\s+(?:AS\s+)?(\[[^\]]*\]|\w+)$");
                string expression = alias.Success ? alias.Groups[1].Value : item.Value.Trim();
                expressions.Add(expression);
                result.Columns.Add(alias.Success ? alias.Groups[2].Value.Trim('[', ']') : Match(expression, @"(\w*)\]?$").Groups[1].Value);
            }
            foreach (var row in rows)
                result.Rows.Add(expressions.Select(e => Eval(e, row)).ToArray());
            return result;
        }

        /// <summary>Evaluates a select-list expression: CONVERT(int|bigint, x), SERVERPROPERTY('p'),
        /// @@version, literals, a column (with or without a table alias) and division.</summary>
        object Eval(string e, Dictionary<string, object> row)
        {
            Match m;
            e = e.Trim();
            if ((m = Match(e, @"^CONVERT\s*\(\s*(int|bigint)\s*,(.*)\)$")).Success)
            {
                var v = Eval(m.Groups[2].Value, row);
                return v == null ? null : m.Groups[1].Value.ToLower() == "int" ? (object)(int)decimal.Truncate(Convert.ToDecimal(v)) : (long)decimal.Truncate(Convert.ToDecimal(v));
            }
            if ((m = Match(e, @"^SERVERPROPERTY\s*\(\s*" + Literal + @"\s*\)$")).Success)
                return Properties.TryGetValue(m.Groups[1].Value, out var p) ? p : null;
            if (Match(e, @"^@@version$").Success)
                return Version;
            if ((m = Match(e, "^" + Literal + "$")).Success)
                return m.Groups[1].Value.Replace("''", "'");
            if (Match(e, @"^-?\d+$").Success)
                return int.Parse(e);
            if (Match(e, @"^-?\d+\.\d*$").Success)
                return decimal.Parse(e, System.Globalization.CultureInfo.InvariantCulture);
            if ((m = Match(e, @"^(?:\w+\.)?(\[[^\]]*\]|\w+)$")).Success)
                return Column(row, m.Groups[1].Value.Trim('[', ']'));
            int slash = e.LastIndexOf('/');
            if (slash <= 0)
                throw new SqlError(102, "Incorrect syntax near '" + e + "'.");
            object a = Eval(e.Substring(0, slash), row), b = Eval(e.Substring(slash + 1), row);
            if (a == null || b == null)
                return null;
            if (Convert.ToDecimal(b) == 0)
                throw new SqlError(8134, "Divide by zero error encountered.");
            if (a is decimal || b is decimal)
                return Convert.ToDecimal(a) / Convert.ToDecimal(b);
            long q = Convert.ToInt64(a) / Convert.ToInt64(b);
            return a is long || b is long ? (object)q : (int)q;
        }

        static object Column(Dictionary<string, object> row, string name)
        {
            return row.TryGetValue(name, out var v) ? v : throw new SqlError(207, "Invalid column name '" + name + "'.");
        }

        static Match Match(string s, string pattern)
        {
            return Regex.Match(s, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
