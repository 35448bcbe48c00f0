using System.Data;

namespace Sage.Data.AOF
{
    /// <summary>
    ///   Provides a data access path to a data source: fills a <see cref="DataSet" /> and
    ///   updates the data source from it.
    /// </summary>
    public abstract class DataAccessProvider
    {
        /// <summary>
        ///   The connection string of every connection this provider creates.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        ///   Whether <see cref="Fill" /> applies the data source's schema to the filled tables.
        /// </summary>
        public bool FillSchemaInfo { get; set; }

        protected abstract IDbConnection CreateConnection(string connectionString);

        protected abstract IDbDataAdapter CreateDataAdapter(IDbCommand selectCommand);

        protected abstract void BuildUpdateCommands(IDbDataAdapter adapter);

        protected abstract void FillSchema(DataSet dataset, IDataAdapter adapter);

        public abstract void ApplyUniqueIndexes(DataTable dataTable);

        public abstract void ApplyUTCDateTimeProperty(DataTable dataTable);

        public abstract void Update(DataSet dataSet, IDataAdapter adapter);

        public abstract void Update(DataSet dataSet, DataViewRowState rowState, IDataAdapter adapter);

        /// <summary>
        ///   Fills <paramref name="tableName" /> of the data set with the result of the command
        ///   text, applies its schema, unique indexes and UTC columns, and returns the adapter
        ///   that updates it.
        /// </summary>
        public IDataAdapter Fill(DataSet dataSet, string tableName, string commandText)
        {
            IDbConnection connection = GetConnection();
            try
            {
                IDbCommand command = connection.CreateCommand();
                ApplyCommandInfo(command, commandText);
                IDbDataAdapter adapter = GetDataAdapter(command, true);
                adapter.TableMappings.Add("Table", tableName);
                adapter.Fill(dataSet);

                DataTable table = dataSet.Tables[tableName];
                ApplySchemaInfo(dataSet, adapter);
                ApplyUniqueIndexes(table);
                ApplyUTCDateTimeProperty(table);
                return adapter;
            }
            finally
            {
                ReleaseConnection(connection);
            }
        }

        /// <summary>
        ///   Applies the data source's schema to the data set when <see cref="FillSchemaInfo" /> is set.
        /// </summary>
        protected void ApplySchemaInfo(DataSet dataSet, IDataAdapter adapter)
        {
            if (FillSchemaInfo)
            {
                FillSchema(dataSet, adapter);
            }
        }

        /// <summary>
        ///   Creates a new, unopened connection from <see cref="ConnectionString" />.
        /// </summary>
        protected IDbConnection GetConnection()
        {
            return CreateConnection(ConnectionString);
        }

        /// <summary>
        ///   Closes a connection from <see cref="GetConnection" />. It is not disposed, so an
        ///   adapter whose commands use it can open it again.
        /// </summary>
        protected void ReleaseConnection(IDbConnection connection)
        {
            connection.Close();
        }

        protected void ApplyCommandInfo(IDbCommand command, string commandText)
        {
            command.CommandText = commandText;
        }

        /// <summary>
        ///   Creates a data adapter for the select command, with its update commands when asked.
        /// </summary>
        protected IDbDataAdapter GetDataAdapter(IDbCommand command, bool buildUpdateCommands)
        {
            IDbDataAdapter adapter = CreateDataAdapter(command);
            if (buildUpdateCommands)
            {
                BuildUpdateCommands(adapter);
            }
            return adapter;
        }
    }
}
