using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Sage.Data.AOF;
using Sage.Diagnostics;

namespace Sage.Data.Sql
{
    /// <summary>
    ///   Provides a data access path to a SQL data source.
    /// </summary>
    public class SqlAccessProvider : DataAccessProvider, ISupportUpdateNotification
    {
        static SqlAccessProvider()
        {
            ExceptionHandler.Register(new SqlExceptionHandler());
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="SqlAccessProvider" /> class.
        /// </summary>
        /// <remarks>
        ///   The <see cref="SqlAccessProvider" /> has <see cref="DataAccessProvider.FillSchemaInfo" />
        ///   set.
        /// </remarks>
        public SqlAccessProvider()
        {
            FillSchemaInfo = true;
        }

        /// <summary>
        ///   Creates a new <see cref="SqlConnection" /> from the passed connection string.
        /// </summary>
        /// <param name="connectionString">
        ///   A valid connection string.
        /// </param>
        /// <returns>
        ///   An <b>SqlConnection</b> instance.
        /// </returns>
        protected override IDbConnection CreateConnection(string connectionString)
        {
            return new SqlConnection(connectionString);
        }

        /// <summary>
        ///   Creates a new data adapter from the passed command.
        /// </summary>
        /// <param name="selectCommand">
        ///   An <see cref="IDbCommand" /> that will be used as the SELECT command of the
        ///   resulting <see cref="IDataAdapter" />.
        /// </param>
        /// <returns>
        ///   An <see cref="IDataAdapter" /> instance.
        /// </returns>
        protected override IDbDataAdapter CreateDataAdapter(IDbCommand selectCommand)
        {
            return new SqlDataAdapter((SqlCommand) selectCommand);
        }

        static Dictionary<string, DataTable> uniqueIndexCache = new Dictionary<string, DataTable>();

        /// <summary>
        ///   Applies all unique index information to a table.
        /// </summary>
        /// <param name="dataTable">The data table to add the unique index information to.</param>
        /// <remarks>
        ///   This must be separate of the <see cref="ApplySchemaInfo" /> method because not all
        ///   the column information is know until the Data is filled, since the SELECT statement
        ///   may contain a wild card "*".  Wild Cards eliminate some column information, but we
        ///   only use the Index information for ID Columns, which should be explicitly defined.
        /// </remarks>
        public override void ApplyUniqueIndexes(DataTable dataTable)
        {
            IDbConnection connection = GetConnection();
            try
            {
                // The cache key joins the connection string and the table name with a newline, so
                // the same table name on two databases gets two entries.
                string key = String.Format("{0}{1}{2}", connection.ConnectionString, Environment.NewLine, dataTable.TableName);

                DataTable uniqueIndexTable = null;
                // The cache is static and shared by every instance. It is locked while it is
                // read and filled, and entries never expire, so index changes made after the
                // first load are not seen.
                lock (uniqueIndexCache)
                {
                    if (!uniqueIndexCache.ContainsKey(key))
                    {
                        IDbCommand command = connection.CreateCommand();
                        // Single quotes are doubled because the table name is embedded as a string
                        // literal in the EXEC text. A null name becomes an empty literal.
                        string quotedTableName = (dataTable.TableName ?? String.Empty).Replace("'", "''");
                        ApplyCommandInfo(command, String.Format("EXEC [GetUniqueIndexes] '{0}'", quotedTableName));

                        SqlDataAdapter adapter = GetDataAdapter(command, false) as SqlDataAdapter;

                        uniqueIndexTable = new DataTable();
                        // The result must have IndexName and ColumnName columns of type string. A null
                        // in either one fails the cast.
                        adapter.Fill(uniqueIndexTable);

                        uniqueIndexCache.Add(key, uniqueIndexTable);
                    }
                    else
                    {
                        uniqueIndexTable = uniqueIndexCache[key];
                    }
                }

                List<string> invalidIndexNames = new List<string>();
                Dictionary<string, List<DataColumn>> indexes = new Dictionary<string, List<DataColumn>>();

                foreach (DataRow row in uniqueIndexTable.Rows)
                {
                    string indexName = (string)row["IndexName"];
                    string columnName = (string)row["ColumnName"];

                    if (!indexes.ContainsKey(indexName))
                    {
                        indexes.Add(indexName, new List<DataColumn>());
                    }
                    List<DataColumn> columns = indexes[indexName];

                    // A column missing from the loaded table makes the whole index invalid. A
                    // partial unique constraint would enforce uniqueness over fewer columns than
                    // the database does.
                    if (dataTable.Columns.Contains(columnName))
                    {
                        if (!columns.Contains(dataTable.Columns[columnName]))
                        {
                            columns.Add(dataTable.Columns[columnName]);
                        }
                    }
                    else
                    {
                        if (!invalidIndexNames.Contains(indexName))
                        {
                            invalidIndexNames.Add(indexName);
                        }
                    }
                }

                // Invalid indexes are removed only after every row has been read. An index can be
                // marked invalid by a row that comes after some of its columns were already
                // collected.
                foreach (string invalidIndexName in invalidIndexNames)
                {
                    indexes.Remove(invalidIndexName);
                }

                foreach (KeyValuePair<string, List<DataColumn>> item in indexes)
                {
                    string indexName = item.Key;
                    List<DataColumn> columns = item.Value;

                    UniqueConstraint newConstraint = new UniqueConstraint(indexName, columns.ToArray());
                    // An existing unique constraint with the same columns, such as a primary key
                    // from FillSchema, is kept, and this one is not added. Adding a duplicate
                    // would make Constraints.Add throw.
                    if (!ContainsUniqueConstraint(dataTable, newConstraint))
                    {
                        dataTable.Constraints.Add(newConstraint);
                    }
                }
            }
            finally
            {
                ReleaseConnection(connection);
            }
        }

        /// <summary>
        ///   Check if index is already part of the table.
        /// </summary>
        /// <param name="table">The table to check against.</param>
        /// <param name="constraint">The unique index.</param>
        /// <returns>
        ///   True, if the unique index was already defined on the table.
        /// </returns>
        private bool ContainsUniqueConstraint(DataTable table, UniqueConstraint constraint)
        {
            bool exists = false;
            foreach (Constraint c in table.Constraints)
            {
                UniqueConstraint uniqueConstraint = c as UniqueConstraint;
                if (uniqueConstraint != null)
                {
                    exists = ContainsSameColumns(uniqueConstraint, constraint);
                    if (exists)
                    {
                        break;
                    }
                }
            }
            return exists;
        }

        /// <summary>
        ///   Check if two unique indexes have the same column names.
        /// </summary>
        /// <param name="l">The left unique index.</param>
        /// <param name="r">The right unique index.</param>
        /// <returns>
        ///   True, if the unique index columns names match.
        /// </returns>
        private bool ContainsSameColumns(UniqueConstraint l, UniqueConstraint r)
        {
            // Names are sorted before comparing, so a key on (B, A) matches one on (A, B). Joining
            // on ":" assumes no column name contains a colon.
            List<string> leftColumnNames = new List<string>();
            foreach (DataColumn column in l.Columns)
            {
                leftColumnNames.Add(column.ColumnName);
            }
            List<string> rightColumnNames = new List<string>();
            foreach (DataColumn column in r.Columns)
            {
                rightColumnNames.Add(column.ColumnName);
            }

            leftColumnNames.Sort();
            rightColumnNames.Sort();

            return String.Join(":", leftColumnNames.ToArray()) == String.Join(":", rightColumnNames.ToArray());
        }

        /// <summary>
        ///   Update the underlying database, given a <see cref="DataSet" />,
        ///   and a <see cref="SqlDataAdapter" />.
        /// </summary>
        /// <remarks>
        ///   This method is overridden specifically for the <see cref="ISupportUpdateNotification" />.
        /// </remarks>
        /// <param name="dataSet"></param>
        /// <param name="adapter"></param>
        public override void Update(DataSet dataSet, IDataAdapter adapter)
        {
            SqlDataAdapter sqlDataAdapter = adapter as SqlDataAdapter;
            
            if(sqlDataAdapter == null)
            {
                throw new InvalidOperationException();
            }

            // Handlers are held in locals so that the same delegate instances can be removed in
            // finally, even when Update throws.
            SqlRowUpdatedEventHandler sqlDataAdapter_RowUpdated = (sender, e) => RaiseRowUpdated(sender, e); 
            SqlRowUpdatingEventHandler sqlDataAdapter_RowUpdating = (sender, e) => RaiseRowUpdating(sender, e);

            try
            {
                sqlDataAdapter.RowUpdated += sqlDataAdapter_RowUpdated;
                sqlDataAdapter.RowUpdating += sqlDataAdapter_RowUpdating;
                sqlDataAdapter.Update(dataSet);
            }
            finally
            {
                sqlDataAdapter.RowUpdated -= sqlDataAdapter_RowUpdated;
                sqlDataAdapter.RowUpdating -= sqlDataAdapter_RowUpdating;
            }
        }

        /// <summary>
        ///   Update the underlying database, given a <see cref="DataSet" />,
        ///   and a <see cref="SqlDataAdapter" />.
        /// </summary>
        /// <remarks>
        ///   This method is overridden specifically for the <see cref="ISupportUpdateNotification" />.
        /// </remarks>
        /// <param name="dataSet"></param>
        /// <param name="rowState"></param>
        /// <param name="adapter"></param>
        public override void Update(DataSet dataSet, DataViewRowState rowState, IDataAdapter adapter)
        {
            // Only the table mapped to the source name "Table" is updated. The mapping must exist,
            // or the cast or lookup fails before the adapter type is checked.
            string tableName = ((DataTableMapping)(adapter.TableMappings["Table"])).DataSetTable;
            DataTable table = dataSet.Tables[tableName];
            // With a null filter and no sort, Select returns every row in the given row state, and
            // only those rows are sent to the database.
            DataRow[] filteredRows = table.Select(null, null, rowState);

            SqlDataAdapter sqlDataAdapter = adapter as SqlDataAdapter;

            if (sqlDataAdapter == null)
            {
                throw new InvalidOperationException();
            }

            SqlRowUpdatedEventHandler sqlDataAdapter_RowUpdated = (sender, e) => RaiseRowUpdated(sender, e);
            SqlRowUpdatingEventHandler sqlDataAdapter_RowUpdating = (sender, e) => RaiseRowUpdating(sender, e);

            try
            {
                sqlDataAdapter.RowUpdated += sqlDataAdapter_RowUpdated;
                sqlDataAdapter.RowUpdating += sqlDataAdapter_RowUpdating;
                sqlDataAdapter.Update(filteredRows);
            }
            finally
            {
                sqlDataAdapter.RowUpdated -= sqlDataAdapter_RowUpdated;
                sqlDataAdapter.RowUpdating -= sqlDataAdapter_RowUpdating;
            }
        }

        /// <summary>
        ///   Retrieves schema information from a database connection and applies it to an existing <see cref="DataSet" />.
        /// </summary>
        /// <remarks>
        ///   This method is specific to the SQL Server.
        /// </remarks>
        /// <param name="dataset">The <see cref="DataSet" /> to apply the schema to.</param>
        /// <param name="adapter">An <see cref="IDbDataAdapter" /> that contains the select command required to retrieve the <see cref="DataSet" />.</param>
        protected override void FillSchema(DataSet dataset, IDataAdapter adapter)
        {
            SqlDataAdapter sqlDataAdapter = adapter as SqlDataAdapter;
            if (sqlDataAdapter != null)
            {
                foreach (DataTable table in dataset.Tables)
                {
                    // Mapped applies the adapter's table mappings, so columns get the DataSet
                    // names rather than the source names.
                    sqlDataAdapter.FillSchema(table, SchemaType.Mapped);

                    foreach (DataColumn col in table.Columns)
                    {
                        // The negative seed and step give new rows keys below zero, so they cannot
                        // collide with positive identity values already loaded before the database
                        // assigns the real ones.
                        if (col.AutoIncrement)
                        {
                            //negative seed and step back to the positive
                            col.AutoIncrementSeed = -1;
                            col.AutoIncrementStep = -1;
                        }
                    }
                }
            }
        }

        static SortedDictionary<string, List<string>> utcTableAndColumns = new SortedDictionary<string, List<string>>();
        private bool utcTableAndColumnsLoaded;

        /// <summary>
        ///   Changes all DateTime columns to <see cref="DateTimeKind.Utc">Utc</see>.
        /// </summary>
        /// <param name="dataTable">The data table to convert.</param>
        public override void ApplyUTCDateTimeProperty(DataTable dataTable)
        {
            // The static dictionary is locked for the whole method, so the load and the lookups
            // are serialized across instances.
            lock (utcTableAndColumns)
            {
                // The loaded flag is per instance while the dictionary is static. Each new
                // provider reloads, and the ContainsKey and Contains checks keep the reload from
                // adding duplicates.
                if (!utcTableAndColumnsLoaded)
                {
                    DataTable table = new DataTable();
                    IDbConnection connection = GetConnection();
                    // The key is taken from the connection used to load the data. The lookup below
                    // builds the same key from a new connection, so both must report the same
                    // ConnectionString.
                    string key = connection.ConnectionString;
                    try
                    {
                        IDbCommand command = connection.CreateCommand();
                        command.CommandText = "EXEC [GetUTCTableColumns]";
                        SqlDataAdapter sqlAdapter = GetDataAdapter(command, false) as SqlDataAdapter;
                        sqlAdapter.Fill(table);
                    }
                    finally
                    {
                        ReleaseConnection(connection);
                    }

                    // Add connection/table names to cache
                    foreach (DataRow row in table.Rows)
                    {
                        string keyName = String.Format("{0}{1}{2}", key, Environment.NewLine, (string)row["TableName"]);
                        string columnName = (string)row["ColumnName"];

                        if (!utcTableAndColumns.ContainsKey(keyName))
                        {
                            utcTableAndColumns.Add(keyName, new List<string>());
                        }

                        List<string> columns = utcTableAndColumns[keyName];
                        if (!columns.Contains(columnName))
                        {
                            columns.Add(columnName);
                        }
                    }
                    utcTableAndColumnsLoaded = true;
                }

                IDbConnection tableConnection = GetConnection();
                try
                {
                    string keyName = String.Format("{0}{1}{2}", tableConnection.ConnectionString, Environment.NewLine, dataTable.TableName);

                    List<string> columns;
                    if (utcTableAndColumns.TryGetValue(keyName, out columns))
                    {
                        List<int> indexes = new List<int>();
                        foreach (string columnName in columns)
                        {
                            // Only columns that exist in the table and hold DateTime are
                            // converted. Any other column listed for the table is skipped.
                            if (dataTable.Columns.Contains(columnName) && dataTable.Columns[columnName].DataType == typeof(DateTime))
                            {
                                indexes.Add(dataTable.Columns[columnName].Ordinal);
                            }
                        }

                        foreach (DataRow row in dataTable.Rows)
                        {
                            foreach (int index in indexes)
                            {
                                // The Ticks are kept and only the Kind is set to Utc, so the clock
                                // value is not shifted. A DBNull value makes the cast throw.
                                row.ItemArray[index] = new DateTime(((DateTime)row.ItemArray[index]).Ticks, DateTimeKind.Utc);
                            }
                        }
                    }
                }
                finally
                {
                    ReleaseConnection(tableConnection);
                }
            }
        }

        /// <summary>
        ///   Create all the update commands that underly the adapter given the
        ///   select command.
        /// </summary>
        /// <param name="adapter">
        ///   The adapter to create the update commands from.
        /// </param>
        protected override void BuildUpdateCommands(IDbDataAdapter adapter)
        {
            // The builder attaches itself to the adapter and makes the Insert, Update and Delete
            // commands. Keeping no reference to it is enough.
            new SqlCommandBuilder((SqlDataAdapter) adapter);

            //Update the Original Versions because we cant differentiate between
            // flipped parameters w/ the commandbuilder
            if (adapter.DeleteCommand != null
                && adapter.DeleteCommand.Parameters.Count == 0)
                FillParametersFromStoredProcedure(adapter.DeleteCommand);

            if (adapter.UpdateCommand != null
                && adapter.UpdateCommand.Parameters.Count == 0)
                FillParametersFromStoredProcedure(adapter.UpdateCommand);

            if (adapter.InsertCommand != null
                && adapter.InsertCommand.Parameters.Count == 0)
                FillParametersFromStoredProcedure(adapter.InsertCommand);
        }

        /// <summary>
        ///   Fills the parameter collection of a procedure from the database.
        /// </summary>
        /// <param name="command">
        ///   The command of type StoredProcedure whose collection we want to fill
        /// </param>
        private static void FillParametersFromStoredProcedure(IDbCommand command)
        {
            DataTable table = GetParameters(command.Connection, command.CommandText);

            foreach (DataRow row in table.Rows)
            {
                // The return value is skipped because it does not map to any source column.
                if (row[StringResources.COLUMN_NAME].ToString() != StringResources.RETURN_VALUE_PARAMETER)
                {
                    string sourceColumn = row[StringResources.COLUMN_NAME].ToString();
                    // Removing the first character drops the leading "@". For example,
                    // "@OriginalName" becomes the source column "Name".
                    string parameterName = sourceColumn.Remove(0, 1);

                    bool NullColumnMapping = sourceColumn.StartsWith("@NullMapper_");
                    if (NullColumnMapping) parameterName = sourceColumn.Remove(0, "@NullMapper_".Length);

                    // After "@NullMapper_" is stripped, the name has no "@" before "Original",
                    // hence the second test. For example, "@NullMapper_OriginalId" becomes "Id"
                    // with null mapping set and the Original version.
                    bool original = sourceColumn.StartsWith("@Original") || (parameterName.StartsWith("Original") && NullColumnMapping);
                    if (original) parameterName = parameterName.Remove(0, "Original".Length);

                    // The SQL type name is parsed into SqlDbType ignoring case. A type with no
                    // enum member of the same name throws.
                    SqlDbType typeName = (SqlDbType)System.Enum.Parse(typeof(SqlDbType), row[StringResources.TYPE_NAME].ToString(), true);
                    SqlParameter parameter = new SqlParameter(sourceColumn,
                                                              typeName,
                                                              Convert.ToInt32(row[StringResources.PRECISION]),
                                                              parameterName);
                    parameter.SourceColumnNullMapping = NullColumnMapping;
                    parameter.SourceVersion = (original) ? DataRowVersion.Original : DataRowVersion.Current;

                    command.Parameters.Add(parameter);
                }
            }
        }
        #region ISupportUpdateNotification Members

        /// <summary>
        /// Event handler for the RowUpdating event
        /// </summary>
        public virtual event RowUpdatingHandler RowUpdating;

        /// <summary>
        /// Event handler for the RowUpdated event
        /// </summary>
        public virtual event RowUpdatedHandler RowUpdated;

        /// <summary>
        /// Invokes the <see cref="RowUpdating"/> event for the data adapter.
        /// </summary>
        /// <param name="sender">The underlying object that is firing the event.</param>
        /// <param name="e">The event information.</param>
        private void RaiseRowUpdating(object sender, RowUpdatingEventArgs e)
        {
            // The null check matters because the Raise methods are always attached during Update.
            // If no subscriber is set, events are simply dropped.
            if (RowUpdating != null)
            {
                RowUpdating(sender, e);
            }
        }

        /// <summary>
        /// Invokes the <see cref="RowUpdated"/> event for the data adapter.
        /// </summary>
        /// <param name="sender">The underlying object that is firing the event.</param>
        /// <param name="e">The event information.</param>
        private void RaiseRowUpdated(object sender, RowUpdatedEventArgs e)
        {
            if (RowUpdated != null)
            {
                RowUpdated(sender, e);
            }
        }

        #endregion

        #region GetParameters
        /// <summary>
        ///   This is a sql class which getsparameters from sql.  It works
        ///   on all sql versions up.  The only problem is the columns are
        ///   different between 2000 and 2005.  The different colums can be
        ///   gotten around by calling sql specific funcitons to query for the
        ///   data.
        /// </summary>
        public static DataTable GetParameters(IDbConnection connection, string command)
        {
            SqlCommand cmd = connection.CreateCommand() as SqlCommand;
            cmd.CommandText = StringResources.GetParameters;
            cmd.CommandType = CommandType.Text;
            // The procedure name is passed as a parameter, and OBJECT_ID resolves it on the
            // server.
            cmd.Parameters.AddWithValue(StringResources.ProcedureNameParameter, command); 

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataTable table = new DataTable();
            da.Fill(table);

            return table;
        }
        #endregion
    }
}
