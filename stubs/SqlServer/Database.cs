// Part of the stand-in for SQL Server (see TdsServer.cs): runs the statements on an in-memory
// SQLite database, keeps the stored procedures, and answers in TDS tokens.
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Argument = System.Collections.Generic.KeyValuePair<string, object>;

namespace SqlServerStandIn
{
    public class Database
    {
        // The part of SQL Server's catalog that the library reads, as SQLite objects: "sys." in a
        // statement becomes "sys_". The procedures' parameters are kept in sys_all_parameters.
        const string Catalog = @"
CREATE TEMP TABLE sys_types (system_type_id INTEGER PRIMARY KEY, name nvarchar(128) UNIQUE);
CREATE TEMP TABLE sys_all_parameters (object_id int, parameter_id int, COLUMN_NAME nvarchar(128), system_type_id int, max_length int, precision int);
CREATE TEMP VIEW sys_columns AS SELECT m.rowid AS object_id, p.cid + 1 AS column_id, p.name AS name
    FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table';
CREATE TEMP VIEW sys_indexes AS SELECT m.rowid AS object_id, l.seq + 1 AS index_id, l.name AS name, l.""unique"" AS is_unique
    FROM main.sqlite_master m, pragma_index_list(m.name) l WHERE m.type = 'table';
CREATE TEMP VIEW sys_index_columns AS SELECT m.rowid AS object_id, l.seq + 1 AS index_id, i.cid + 1 AS column_id, 0 AS is_included_column
    FROM main.sqlite_master m, pragma_index_list(m.name) l, pragma_index_info(l.name) i WHERE m.type = 'table';";

        // max_length and precision of the types without a length, as SQL Server reports them.
        static readonly Dictionary<string, int[]> FixedTypes = new Dictionary<string, int[]>
        {
            ["int"] = new[] { 4, 10 }, ["bigint"] = new[] { 8, 19 }, ["bit"] = new[] { 1, 1 }, ["datetime"] = new[] { 8, 23 }
        };

        static readonly Regex CreateProcedure = new Regex(@"^CREATE\s+PROC(?:EDURE)?\s+\[?(\w+)\]?(.*?)\s+AS\s+(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex Exec = new Regex(@"^EXEC(?:UTE)?\s+(\[?\w+\]?)(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        class Procedure
        {
            public long Id;
            public string Body;
            public List<string> Parameters = new List<string>();
        }

        class Column
        {
            public string Name, Table;
            public byte Type; // INTN 0x26, BITN 0x68, DATETIMN 0x6F or NVARCHAR 0xE7
            public int MaxBytes;
            public bool Nullable, Identity, Key;
        }

        readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
        readonly Dictionary<string, Procedure> procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);

        public Database()
        {
            connection.Open();
            connection.CreateFunction<string, object>("OBJECT_ID", ObjectId);
            // Only the catalog objects in Catalog exist here; a query on any other sys. view fails
            // with no such table, reported as error 208.
            Query(Catalog).Dispose();
        }

        /// <summary>Runs a batch: CREATE PROCEDURE, EXEC of a procedure, or SQL for SQLite.</summary>
        public void Execute(string sql, TdsServer.Reply reply, bool metadataOnly, bool browse)
        {
            lock (connection)
            {
                Match match = CreateProcedure.Match(sql);
                if (match.Success)
                {
                    Define(match);
                    reply.Done(0xFD, 0, 0, 0);
                    return;
                }
                match = Exec.Match(sql);
                if (match.Success)
                {
                    // EXEC arguments may only be quoted strings, NULL or integers; any other
                    // literal makes long.Parse throw, where SQL Server also accepts decimals,
                    // dates and variables.
                    var arguments = Regex.Matches(match.Groups[2].Value, @"'((?:[^']|'')*)'|[^\s,]+").Select(a => new Argument("",
                        a.Groups[1].Success ? a.Groups[1].Value.Replace("''", "'") : a.Value.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? DBNull.Value : long.Parse(a.Value)));
                    RunProcedure(match.Groups[1].Value, arguments, reply, 0xFD);
                    return;
                }
                Run(sql, new Argument[0], reply, 0xFD, metadataOnly, browse);
            }
        }

        /// <summary>Runs a stored procedure with its arguments bound by name, or else by position.</summary>
        public void RunProcedure(string name, IEnumerable<Argument> arguments, TdsServer.Reply reply, byte doneToken)
        {
            lock (connection)
            {
                Procedure procedure;
                if (!procedures.TryGetValue(name.Trim('[', ']'), out procedure))
                {
                    throw new ServerException(2812, String.Format("Could not find stored procedure '{0}'.", name));
                }
                Run(procedure.Body, arguments.Select((a, i) => new Argument(a.Key.Length > 0 ? a.Key : procedure.Parameters[i], a.Value)), reply, doneToken, false, false);
            }
        }

        /// <summary>Runs SQL on SQLite and writes each result and a done token of doneToken's kind.</summary>
        public void Run(string sql, IEnumerable<Argument> arguments, TdsServer.Reply reply, byte doneToken, bool metadataOnly, bool browse)
        {
            string verb = sql.TrimStart().Split(' ', '\r', '\n', '\t')[0].ToUpperInvariant();
            ushort command = (ushort)(verb == "INSERT" ? 0xC3 : verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0xC1);
            lock (connection)
            {
                using (SqliteDataReader reader = Query(sql, arguments.ToArray()))
                {
                    bool more;
                    do
                    {
                        long count = reader.FieldCount > 0 ? WriteResult(reader, reply, metadataOnly, browse) : Math.Max(0, reader.RecordsAffected);
                        more = reader.NextResult();
                        reply.Done(doneToken, (ushort)(0x0010 | (more ? 0x0001 : 0)), command, count);
                    }
                    while (more);
                }
            }
        }

        SqliteDataReader Query(string sql, params Argument[] arguments)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = Regex.Replace(sql, @"\bsys\.", "sys_", RegexOptions.IgnoreCase);
            foreach (Argument argument in arguments)
            {
                command.Parameters.AddWithValue(argument.Key, argument.Value);
            }
            return command.ExecuteReader();
        }

        void Define(Match match)
        {
            var procedure = new Procedure { Id = 1000000 + procedures.Count, Body = match.Groups[3].Value };
            // An existing name is silently replaced, where SQL Server refuses to create a
            // procedure that already exists.
            procedures[match.Groups[1].Value] = procedure;
            foreach (Match parameter in Regex.Matches(match.Groups[2].Value, @"(@\w+)\s+(\w+)(?:\s*\(\s*(\d+))?"))
            {
                string type = parameter.Groups[2].Value.ToLowerInvariant();
                int[] size = FixedTypes.GetValueOrDefault(type, new[] { 0, 0 });
                int length = parameter.Groups[3].Success ? int.Parse(parameter.Groups[3].Value) * (type.StartsWith("n") ? 2 : 1) : size[0];
                procedure.Parameters.Add(parameter.Groups[1].Value);
                Query("INSERT OR IGNORE INTO sys_types (name) VALUES ($type); INSERT INTO sys_all_parameters SELECT $id, $number, $name, system_type_id, $length, $precision FROM sys_types WHERE name = $type",
                    new Argument("$type", type), new Argument("$id", procedure.Id), new Argument("$number", procedure.Parameters.Count),
                    new Argument("$name", parameter.Groups[1].Value), new Argument("$length", length), new Argument("$precision", size[1])).Dispose();
            }
        }

        object ObjectId(string name)
        {
            Procedure procedure;
            if (name == null)
            {
                return null;
            }
            name = name.Trim('[', ']');
            if (procedures.TryGetValue(name, out procedure))
            {
                return procedure.Id;
            }
            using (SqliteDataReader reader = Query("SELECT rowid FROM main.sqlite_master WHERE type = 'table' AND name = $name COLLATE NOCASE", new Argument("$name", name)))
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        Column Describe(DataRow schema)
        {
            var column = new Column { Name = (string)schema["ColumnName"], Table = schema["BaseTableName"] as string, Nullable = true };
            column.Identity = schema["IsAutoIncrement"] is true;
            column.Key = schema["IsKey"] is true;
            string type = (string)schema["DataTypeName"];
            if (column.Table != null)
            {
                // The declared type keeps its length, and an INTEGER PRIMARY KEY is NOT NULL.
                using (SqliteDataReader reader = Query("SELECT type, \"notnull\" OR pk FROM pragma_table_info($table) WHERE name = $column AND type <> ''",
                    new Argument("$table", column.Table), new Argument("$column", schema["BaseColumnName"])))
                {
                    if (reader.Read())
                    {
                        type = reader.GetString(0);
                        column.Nullable = !reader.GetBoolean(1);
                    }
                }
            }
            Match match = Regex.Match(type, @"^\s*(\w*)\s*(?:\(\s*(\d+))?");
            string name = match.Groups[1].Value.ToLowerInvariant();
            // Every type whose name contains int, bigint included, is sent as a four-byte INTN,
            // and every type other than bit and the date types is sent as nvarchar, unlike SQL
            // Server, which sends bigint in eight bytes and has its own type for each.
            column.Type = (byte)(name.Contains("int") ? 0x26 : name == "bit" ? 0x68 : name.StartsWith("date") ? 0x6F : 0xE7);
            // A declared length is taken as characters and doubled, capped at 8000 bytes, so
            // nvarchar(40) gives 80; without a length the column is sent as nvarchar(4000), and
            // nothing is sent as nvarchar(max).
            column.MaxBytes = match.Groups[2].Success ? Math.Min(8000, 2 * int.Parse(match.Groups[2].Value)) : 8000;
            return column;
        }

        long WriteResult(SqliteDataReader reader, TdsServer.Reply reply, bool metadataOnly, bool browse)
        {
            List<Column> columns = reader.GetSchemaTable().Rows.Cast<DataRow>().Select(Describe).ToList();
            List<string> tables = columns.Select(c => c.Table).Where(t => t != null).Distinct().ToList();
            BinaryWriter w = reply.Writer;
            w.Write((byte)0x81); // COLMETADATA
            w.Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                w.Write(0);
                w.Write((ushort)((column.Nullable ? 0x0001 : 0) | (column.Identity ? 0x0010 : 0)));
                if (column.Type == 0xE7)
                {
                    w.Write(column.Type);
                    w.Write((ushort)column.MaxBytes);
                    reply.WriteCollation();
                }
                else if (column.Nullable)
                {
                    w.Write(column.Type);
                    w.Write(Size(column.Type));
                }
                else
                {
                    w.Write((byte)(column.Type == 0x26 ? 0x38 : column.Type == 0x68 ? 0x32 : 0x3D)); // INT4, BIT, DATETIME
                }
                TdsServer.Reply.WriteBVarChar(w, column.Name);
            }
            if (browse) // TABNAME and COLINFO: the base tables and key columns
            {
                reply.Token(0xA4, t => tables.ForEach(table => { t.Write((byte)1); TdsServer.Reply.WriteUsVarChar(t, table); }));
                reply.Token(0xA5, t =>
                {
                    for (int i = 0; i < columns.Count; i++)
                    {
                        t.Write((byte)(i + 1));
                        t.Write((byte)(tables.IndexOf(columns[i].Table) + 1));
                        t.Write((byte)(columns[i].Table == null ? 0x04 : columns[i].Key ? 0x08 : 0));
                    }
                });
            }
            long count = 0;
            for (; !metadataOnly && reader.Read(); count++)
            {
                w.Write((byte)0xD1); // ROW
                for (int i = 0; i < columns.Count; i++)
                {
                    WriteValue(w, columns[i], reader.GetValue(i));
                }
            }
            return count;
        }

        static byte Size(byte type)
        {
            return (byte)(type == 0x26 ? 4 : type == 0x68 ? 1 : 8);
        }

        static void WriteValue(BinaryWriter w, Column column, object value)
        {
            if (column.Type == 0xE7)
            {
                byte[] text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write((ushort)(text == null ? 0xFFFF : text.Length));
                w.Write(text ?? new byte[0]);
                return;
            }
            if (column.Nullable)
            {
                w.Write(value is DBNull ? (byte)0 : Size(column.Type));
            }
            if (value is DBNull)
            {
                return;
            }
            if (column.Type == 0x26)
            {
                w.Write(Convert.ToInt32(value));
            }
            else if (column.Type == 0x68)
            {
                w.Write(Convert.ToBoolean(value));
            }
            else
            {
                DateTime time = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)(time.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3 + 0.5));
            }
        }
    }
}
