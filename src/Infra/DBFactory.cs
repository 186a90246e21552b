/*
 * Runs MariaDB stored procedures by name through MySqlConnector, with parameters added by name
 * beforehand and matched to the procedure's declared parameters at call time. Each RunProc
 * overload calls Run, which looks up the declared parameter list in information_schema, builds a
 * CALL statement in that order, reads every result set into DataTables, and reads output values
 * back from session variables into outValues for GetOutValue. The parameter list and output values
 * stay on the instance across calls, and the connection stays open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;
using ELLERIXChat.Classes;
using MySqlConnector;

namespace ELLERIX.SqlWrapper
{
    public enum SqlType
    {
        /// <summary>
        /// Int/INT, BigInt/BIGINT, DateTime/DATETIME and BIT get typed conversion in Convert; every
        /// other member, including the VarChar and text ones, is sent as a string.
        /// </summary>
        Int, VarChar, DateTime, BigInt, INT, nVARCHAR, nvarchar, BIT, DATETIME, BIGINT, nTEXT
    }

    /// <summary>
    /// Runs the stored procedures of a DSN (connectionStrings) on MariaDB.
    /// </summary>
    public class DBFactory : IDisposable
    {
        private class Param
        {
            public string Name;
            public SqlType Type;
            public object Value;
            public ParameterDirection Direction;
        }

        /// <summary>
        /// Opened on the first Run and reused by later calls on the same instance.
        /// </summary>
        private readonly MySqlConnection connection;
        /// <summary>
        /// Kept in insertion order; when a name is added twice, Run uses the last entry with that
        /// name.
        /// </summary>
        private readonly List<Param> parameters = new List<Param>();
        /// <summary>
        /// Case-insensitive, so GetOutValue("outid") finds a parameter added as OUTID; each Run
        /// overwrites entries of the same name.
        /// </summary>
        private readonly Dictionary<string, object> outValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DBFactory(string dsnName)
        {
            // The indexer returns null for a dsnName with no connectionStrings entry, so that case
            // throws here; the connection is not opened yet.
            connection = new MySqlConnection(ConfigurationManager.ConnectionStrings[dsnName].ConnectionString);
        }

        public void AddInParam(string name, SqlType type, object value)
        {
            parameters.Add(new Param { Name = name, Type = type, Value = value, Direction = ParameterDirection.Input });
        }

        public void AddInParam(string name, SqlType type, int size, object value)
        {
            AddInParam(name, type, value);
        }

        public void AddOutParam(string name, SqlType type, int size)
        {
            // No value is stored; Run passes NULL in and reads the procedure's result back after
            // the call.
            parameters.Add(new Param { Name = name, Type = type, Direction = ParameterDirection.Output });
        }

        public void AddInOutParam(string name, SqlType type, int size, object value)
        {
            parameters.Add(new Param { Name = name, Type = type, Value = value, Direction = ParameterDirection.InputOutput });
        }

        public void RunProc(string proc)
        {
            Run(proc);
        }

        public void RunProc(string proc, out DataTable dt)
        {
            List<DataTable> tables = Run(proc);
            // A procedure that returns no result set yields an empty DataTable rather than null.
            dt = tables.Count > 0 ? tables[0] : new DataTable();
        }

        public void RunProc(string proc, out DataSet ds, int tableCount)
        {
            ds = new DataSet();
            // Every result set that has columns becomes one table, in the order the procedure
            // returned them.
            ds.Tables.AddRange(Run(proc).ToArray());
        }

        public object GetOutValue(string name)
        {
            object value;
            // Returns null both for a name never added as an output and for an output that came
            // back as SQL NULL.
            return outValues.TryGetValue(name, out value) ? value : null;
        }

        private List<DataTable> Run(string proc)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            var declared = new List<string>();
            // Reads the declared parameter names of the procedure in the current database in
            // declaration order; ORDINAL_POSITION > 0 skips the return-value row that functions
            // have, and a procedure unknown in this schema gives an empty list, so CALL is sent
            // with no arguments.
            using (var cmd = new MySqlCommand("SELECT PARAMETER_NAME FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @proc AND ROUTINE_TYPE = 'PROCEDURE' AND ORDINAL_POSITION > 0 ORDER BY ORDINAL_POSITION", connection))
            {
                cmd.Parameters.AddWithValue("@proc", proc);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        declared.Add(reader.GetString(0));
                    }
                }
            }

            // Names starting with @ are assigned as session user variables on this connection
            // before the call, e.g. AddInParam("@lang", SqlType.INT, "2") runs SET @lang = 2,
            // which the procedure can then read directly.
            foreach (var p in parameters.Where(x => x.Name.StartsWith("@")))
            {
                using (var set = new MySqlCommand("SET " + p.Name + " = @v", connection))
                {
                    set.Parameters.AddWithValue("@v", Convert(p.Type, p.Value) ?? DBNull.Value);
                    set.ExecuteNonQuery();
                }
            }

            var args = new List<string>();
            var outs = new List<KeyValuePair<Param, string>>();
            var tables = new List<DataTable>();
            using (var cmd = new MySqlCommand { Connection = connection })
            {
                for (int i = 0; i < declared.Count; i++)
                {
                    // Matching is case-insensitive against the declared name and the last added
                    // entry wins; a declared parameter with no entry is passed as the literal
                    // NULL.
                    Param p = parameters.LastOrDefault(x => string.Equals(x.Name, declared[i], StringComparison.OrdinalIgnoreCase));
                    if (p == null)
                    {
                        args.Add("NULL");
                    }
                    else if (p.Direction == ParameterDirection.Input)
                    {
                        args.Add("@p" + i);
                        // Convert returning null, for example for an unparseable number, is bound
                        // as DBNull.
                        cmd.Parameters.AddWithValue("@p" + i, Convert(p.Type, p.Value) ?? DBNull.Value);
                    }
                    else
                    {
                        // OUT and INOUT arguments need a variable, so each gets a session variable
                        // named by position, e.g. @_out2 for the third declared parameter;
                        // InputOutput seeds it with the converted value and Output seeds it with
                        // NULL.
                        string variable = "@_out" + i;
                        using (var set = new MySqlCommand("SET " + variable + " = @v", connection))
                        {
                            set.Parameters.AddWithValue("@v", p.Direction == ParameterDirection.InputOutput ? Convert(p.Type, p.Value) ?? DBNull.Value : DBNull.Value);
                            set.ExecuteNonQuery();
                        }
                        args.Add(variable);
                        outs.Add(new KeyValuePair<Param, string>(p, variable));
                    }
                }
                // Argument order follows the declared list, not the order parameters were added:
                // declared (TEAMID, CHANNELID, CHATID) gives CALL proc(@p0, @p1, @p2).
                cmd.CommandText = "CALL " + proc + "(" + string.Join(", ", args) + ")";
                using (var reader = cmd.ExecuteReader())
                {
                    do
                    {
                        // Results without columns produce no table, so only result sets with
                        // columns reach the returned list.
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }
                        var table = new DataTable();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string column = reader.GetName(i);
                            // DataTable rejects duplicate column names, so a repeated name gets 1
                            // appended until it is unique: columns id, id, id become id, id1 and
                            // id11.
                            while (table.Columns.Contains(column))
                            {
                                column += "1";
                            }
                            table.Columns.Add(column, reader.GetFieldType(i));
                        }
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            table.Rows.Add(row);
                        }
                        tables.Add(table);
                    } while (reader.NextResult());
                }
            }

            // Output values are only readable after the CALL has finished, so they are fetched in
            // one SELECT of all the session variables, in the same order as outs.
            if (outs.Count > 0)
            {
                using (var cmd = new MySqlCommand("SELECT " + string.Join(", ", outs.Select(o => o.Value)), connection))
                using (var reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    for (int i = 0; i < outs.Count; i++)
                    {
                        // Each value is converted back with the parameter's own SqlType and stored
                        // under the name it was added with; SQL NULL becomes null.
                        outValues[outs[i].Key.Name] = Convert(outs[i].Key.Type, reader.IsDBNull(i) ? null : reader.GetValue(i));
                    }
                }
            }
            return tables;
        }

        private static object Convert(SqlType type, object value)
        {
            // Null and DBNull both map to null, which the binding code turns into DBNull.
            if (value == null || value == DBNull.Value)
            {
                return null;
            }
            if (value is byte[])
            {
                // Byte arrays are decoded as UTF-8 and then handled like any other string.
                value = System.Text.Encoding.UTF8.GetString((byte[])value);
            }
            string text = value as string;
            switch (type)
            {
                case SqlType.Int:
                case SqlType.INT:
                    int i;
                    if (text == null)
                    {
                        return System.Convert.ToInt32(value);
                    }
                    // Strings are trimmed and parsed, and a failed parse gives null rather than
                    // throwing, so " 42 " gives 42 and "4x" gives null; non-string values go
                    // through Convert.ToInt32, which can throw.
                    return int.TryParse(text.Trim(), out i) ? (object)i : null;
                case SqlType.BigInt:
                case SqlType.BIGINT:
                    long l;
                    if (text == null)
                    {
                        return System.Convert.ToInt64(value);
                    }
                    return long.TryParse(text.Trim(), out l) ? (object)l : null;
                case SqlType.BIT:
                    if (text == null)
                    {
                        return System.Convert.ToBoolean(value);
                    }
                    // String input is true only for 1 or true in any case; "yes" and "0" both give
                    // false.
                    return text.GetBoolean();
                case SqlType.DateTime:
                case SqlType.DATETIME:
                    DateTime d;
                    if (text == null)
                    {
                        return value is DateTime ? value : System.Convert.ToDateTime(value);
                    }
                    // Parsed with the invariant culture; text that does not parse becomes null.
                    return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (object)d : null;
                default:
                    // Every other type is sent as an invariant-culture string, with DateTime
                    // values written as yyyy-MM-dd HH:mm:ss.fff so the text does not depend on the
                    // thread culture.
                    return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff") : System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public void Dispose()
        {
            // Closes the connection that Run opened.
            connection.Dispose();
        }
    }
}
