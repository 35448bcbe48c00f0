/*
 * Exercises SqlAccessProvider against a TDS server that the class starts once and seeds with two
 * scripts. Every test reaches it through one shared connection string. Most tests fill a DataSet
 * through the provider, change rows, and send the changes back with Update. They then reload the
 * table through a fresh provider to see what reached the database. Others check the schema applied
 * on fill, parameter discovery for stored procedures, and how ExceptionHandler treats SqlException
 * numbers, with its console output captured. All tests share the one database, so rows written by
 * one test are visible to the others.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using Sage.Data.Sql;
using Sage.Diagnostics;
using SqlServerStandIn;
using Xunit;

public class SqlAccessProviderTests
{
    /// <summary>
    /// Initialized once, when the class is first used, so every test talks to the same server and
    /// data.
    /// </summary>
    static readonly string ConnectionString = StartServer();

    static string StartServer()
    {
        var server = new TdsServer("Test", "sa", "Secret#1");
        // The schema script runs before the script that inserts the rows the assertions rely on.
        server.RunScript("Schema.sql");
        server.RunScript("Test.sql");
        // The value returned by Start is used as the TCP port after the address. The catalog and
        // login match those the server was created with.
        return String.Format("Data Source=127.0.0.1,{0};Initial Catalog=Test;User ID=sa;Password=Secret#1", server.Start(0));
    }

    // An adapter whose UpdateCommand is a procedure with no parameters.
    class ProcedureProvider : SqlAccessProvider
    {
        protected override IDbDataAdapter CreateDataAdapter(IDbCommand selectCommand)
        {
            IDbDataAdapter adapter = base.CreateDataAdapter(selectCommand);
            // Replaces the generated UpdateCommand with UpdateCustomer on the select command's
            // connection. The provider is then expected to add the parameters itself during Fill.
            adapter.UpdateCommand = new SqlCommand("UpdateCustomer", (SqlConnection)selectCommand.Connection) { CommandType = CommandType.StoredProcedure };
            return adapter;
        }
    }

    /// <summary>
    /// Fills a fresh DataSet and returns the named table. Without a provider argument, a default
    /// one on the shared connection string is used.
    /// </summary>
    static DataTable Fill(string table, string commandText, SqlAccessProvider provider = null)
    {
        var dataSet = new DataSet();
        (provider ?? new SqlAccessProvider { ConnectionString = ConnectionString }).Fill(dataSet, table, commandText);
        return dataSet.Tables[table];
    }

    static string[] ItemNames()
    {
        // Reads Items through a separate provider and DataSet, so the names reflect what the
        // database holds, not the in-memory rows that were edited.
        return Fill("Items", "SELECT * FROM Items").Rows.Cast<DataRow>().Select(row => row["Name"] as string).ToArray();
    }

    [Fact]
    public void FillLoadsRowsWithPrimaryKeyAndNegativeIdentity()
    {
        DataTable customers = Fill("Customers", "SELECT * FROM Customers");

        Assert.Contains(customers.Rows.Cast<DataRow>(), row => (string)row["Code"] == "A");
        DataColumn id = Assert.Single(customers.PrimaryKey);
        Assert.Equal("Id", id.ColumnName);
        Assert.True(id.AutoIncrement);
        // With seed and step both -1, new rows get keys -1, -2, -3 and so on, counting down.
        Assert.Equal(-1, id.AutoIncrementSeed);
        Assert.Equal(-1, id.AutoIncrementStep);
    }

    [Fact]
    public void UniqueIndexesBecomeConstraintsOnlyWhenAllTheirColumnsAreLoaded()
    {
        var dataSet = new DataSet();
        var provider = new SqlAccessProvider { ConnectionString = ConnectionString };
        provider.Fill(dataSet, "Customers", "SELECT Id, Code, Name FROM Customers");
        // The second fill into the same DataSet must not add the index constraints again.
        provider.Fill(dataSet, "Customers", "SELECT Id, Code, Name FROM Customers");

        // Primary key constraints are filtered out, so only constraints derived from unique
        // indexes are compared.
        string[] names = dataSet.Tables["Customers"].Constraints.Cast<UniqueConstraint>().Where(c => !c.IsPrimaryKey).Select(c => c.ConstraintName).ToArray();
        // IX_Customers_Name_Created is absent because this query loads Name but not Created.
        Assert.Equal(new[] { "IX_Customers_Code" }, names);

        DataTable all = Fill("Customers", "SELECT * FROM Customers");
        Assert.Contains(all.Constraints.Cast<UniqueConstraint>(), c => c.ConstraintName == "IX_Customers_Name_Created" && c.Columns.Length == 2);
        // The three are the primary key, the Code index and the two-column Name/Created index.
        Assert.Equal(3, all.Constraints.Count);
    }

    [Fact]
    public void UtcColumnsAreMatchedByTableAndKeepTheirClockTime()
    {
        DataTable customers = Fill("Customers", "SELECT * FROM Customers WHERE Code = 'A'");
        // The stored 10:00 must come back unchanged rather than shifted by a time zone offset.
        Assert.Equal(new DateTime(2024, 1, 2, 10, 0, 0), customers.Rows[0]["CreatedUtc"]);

        // Events and Notes must behave differently from Customers: one fill fails with a cast
        // error, the other yields DBNull.
        Assert.Throws<InvalidCastException>(() => Fill("Events", "SELECT * FROM Events"));
        Assert.Equal(DBNull.Value, Fill("Notes", "SELECT * FROM Notes").Rows[0]["At"]);
    }

    [Fact]
    public void UpdateSendsEveryChangeAndRaisesRowEvents()
    {
        var provider = new SqlAccessProvider { ConnectionString = ConnectionString };
        var events = new System.Collections.Generic.List<string>();
        provider.RowUpdating += (sender, e) => events.Add("ing " + e.StatementType);
        provider.RowUpdated += (sender, e) => events.Add("ed " + e.StatementType);
        var dataSet = new DataSet();
        IDataAdapter adapter = provider.Fill(dataSet, "Items", "SELECT * FROM Items WHERE Id <= 2");
        DataTable items = dataSet.Tables["Items"];
        items.Rows[0]["Name"] = "first";
        items.Rows[1].Delete();
        // Passing null for the first column leaves Id to the auto-increment, so the new row gets a
        // negative key.
        items.Rows.Add(null, "added");

        // The adapter returned by Fill is passed back so its commands send the edits.
        provider.Update(dataSet, adapter);

        // Events arrive in row order, one pair per changed row: the modified first row, the
        // deleted second row, then the added row.
        Assert.Equal(new[] { "ing Update", "ed Update", "ing Delete", "ed Delete", "ing Insert", "ed Insert" }, events);
        string[] names = ItemNames();
        Assert.Contains("first", names);
        Assert.Contains("added", names);
        Assert.DoesNotContain("two", names);
    }

    [Fact]
    public void UpdateByRowStateSendsOnlyRowsInThatState()
    {
        var provider = new SqlAccessProvider { ConnectionString = ConnectionString };
        var dataSet = new DataSet();
        IDataAdapter adapter = provider.Fill(dataSet, "Items", "SELECT * FROM Items WHERE Id = 3");
        DataTable items = dataSet.Tables["Items"];
        items.Rows[0].Delete();
        DataRow added = items.Rows.Add(null, "pending");

        // Only rows in the Deleted state are sent. The added row keeps its Added state and never
        // reaches the database.
        provider.Update(dataSet, DataViewRowState.Deleted, adapter);

        Assert.Equal(DataRowState.Added, added.RowState);
        string[] names = ItemNames();
        Assert.DoesNotContain("three", names);
        Assert.DoesNotContain("pending", names);
    }

    [Fact]
    public void StoredProcedureUpdateCommandGetsItsParametersAndUpdates()
    {
        var dataSet = new DataSet();
        var provider = new ProcedureProvider { ConnectionString = ConnectionString };
        IDataAdapter adapter = provider.Fill(dataSet, "Customers", "SELECT * FROM Customers");

        SqlParameter[] parameters = ((SqlDataAdapter)adapter).UpdateCommand.Parameters.Cast<SqlParameter>().ToArray();
        // There are four parameters: the key and the new name from current values, then the
        // original name twice. Only the last of these sets SourceColumnNullMapping.
        Assert.Equal(new[] { "Id", "Name", "Name", "Name" }, parameters.Select(p => p.SourceColumn));
        Assert.Equal(new[] { DataRowVersion.Current, DataRowVersion.Current, DataRowVersion.Original, DataRowVersion.Original }, parameters.Select(p => p.SourceVersion));
        Assert.Equal(new[] { false, false, false, true }, parameters.Select(p => p.SourceColumnNullMapping));

        DataTable customers = dataSet.Tables["Customers"];
        foreach (DataRow row in customers.Rows)
        {
            // Each new name is built from the row's Code, for example Code A becomes "Renamed A",
            // so the reload can check every row on its own.
            row["Name"] = "Renamed " + row["Code"];
        }
        provider.Update(dataSet, adapter);

        DataTable reloaded = Fill("Customers", "SELECT * FROM Customers");
        Assert.All(reloaded.Rows.Cast<DataRow>(), row => Assert.Equal("Renamed " + row["Code"], row["Name"]));
    }

    [Fact]
    public void GetParametersListsTheProcedureParametersInOrder()
    {
        DataTable table = SqlAccessProvider.GetParameters(new SqlConnection(ConnectionString), "UpdateCustomer");

        Assert.Equal(new[] { "@Id", "@Name", "@OriginalName", "@NullMapper_OriginalName" }, table.Rows.Cast<DataRow>().Select(row => row["COLUMN_NAME"]));
        // TYPE_NAME is parsed case-insensitively into SqlDbType so it can be compared with the
        // enum values.
        Assert.Equal(new[] { SqlDbType.Int, SqlDbType.NVarChar, SqlDbType.NVarChar, SqlDbType.Int }, table.Rows.Cast<DataRow>().Select(row => Enum.Parse<SqlDbType>((string)row["TYPE_NAME"], true)));
        Assert.Equal(10, Convert.ToInt32(table.Rows[0]["PRECISION"]));
        // An unknown procedure yields an empty table, not an exception.
        Assert.Empty(SqlAccessProvider.GetParameters(new SqlConnection(ConnectionString), "NoSuchProcedure").Rows);
    }

    /// <summary>
    /// Runs Handle with Console.Error redirected, asserts the action it chose and returns whatever
    /// it wrote. The finally block restores the original writer even if the assertion fails, so
    /// later output is not captured.
    /// </summary>
    static string Report(Exception exception, ExceptionHandler.Action expected)
    {
        var error = new StringWriter();
        TextWriter original = Console.Error;
        Console.SetError(error);
        try
        {
            Assert.Equal(expected, ExceptionHandler.Handle(exception));
        }
        finally
        {
            Console.SetError(original);
        }
        return error.ToString();
    }

    static SqlException FillError(string connectionString, string commandText)
    {
        return Assert.Throws<SqlException>(() => Fill("Customers", commandText, new SqlAccessProvider { ConnectionString = connectionString }));
    }

    [Fact]
    public void SqlErrorsAreHandledByNumber()
    {
        // The password is replaced so login fails. Connect Timeout=1 keeps the failed attempt
        // short.
        SqlException login = FillError(ConnectionString.Replace("Secret#1", "wrong") + ";Connect Timeout=1", "SELECT * FROM Customers");
        Assert.Contains("You must also have a user account", Report(login, ExceptionHandler.Action.HandledQuitAppWarning));

        SqlException badColumn = FillError(ConnectionString, "SELECT Nope FROM Customers");
        Assert.Equal(207, badColumn.Number);
        // For error 207 the report must begin with the server message followed by a newline.
        Assert.StartsWith(badColumn.Message + Environment.NewLine, Report(badColumn, ExceptionHandler.Action.HandledQuitAppWarning));

        // A missing table and a non-SQL exception are both ignored and write nothing.
        Assert.Equal("", Report(FillError(ConnectionString, "SELECT * FROM Nope"), ExceptionHandler.Action.Ignored));
        Assert.Equal("", Report(new InvalidOperationException(), ExceptionHandler.Action.Ignored));

        // 233 (no server process) cannot be produced here: build the SqlException as SqlClient does.
        ConstructorInfo errorConstructor = typeof(SqlError).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).OrderBy(c => c.GetParameters().Length).First();
        // Uses the non-public SqlError constructor with the fewest parameters. Every int argument
        // is set to 233, strings are empty, other value types take their default and references
        // are null, so the error number is 233 whichever int parameter carries it.
        object[] arguments = errorConstructor.GetParameters().Select(p => p.ParameterType == typeof(int) ? 233 : p.ParameterType == typeof(string) ? "" : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
        var errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
        // The error is added through the collection's non-public Add method.
        typeof(SqlErrorCollection).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(errors, new[] { errorConstructor.Invoke(arguments) });
        // The internal static CreateException builds the exception from the collection, with an
        // empty string as its second argument.
        var unavailable = (SqlException)typeof(SqlException).GetMethod("CreateException", BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(SqlErrorCollection), typeof(string) }).Invoke(null, new object[] { errors, "" });
        Assert.Contains("The SQL database is unavailable", Report(unavailable, ExceptionHandler.Action.HandledQuitAppWarning));
    }
}
