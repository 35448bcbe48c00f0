/*
 * Exercises SqlAccessProvider end to end: it prints the filled table's columns, constraints and
 * rows, logs each row the provider reports while updating, then prints the table as the database
 * holds it afterwards. The adapter returned by the first Fill is the one passed to Update, and a
 * SqlException goes to the registered exception handlers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Sage.Data.Sql;
using Sage.Diagnostics;

// Fills Customers, changes, adds and deletes a row, updates the database and fills it again.
// dotnet run --project example -- "<connection string>"
class Program
{
    static int Main(string[] args)
    {
        // The connection string is the first argument; running with none throws before the try
        // block.
        var provider = new SqlAccessProvider { ConnectionString = args[0] };
        provider.RowUpdating += (sender, e) => Console.WriteLine("RowUpdating: {0}", e.StatementType);
        provider.RowUpdated += (sender, e) => Console.WriteLine("RowUpdated: {0}, {1} row(s)", e.StatementType, e.RecordsAffected);
        try
        {
            var dataSet = new DataSet();
            IDataAdapter adapter = provider.Fill(dataSet, "Customers", "SELECT * FROM Customers");
            DataTable customers = dataSet.Tables["Customers"];
            foreach (DataColumn column in customers.Columns)
            {
                Console.WriteLine("Column {0} {1}{2}", column.ColumnName, column.DataType.Name, column.AutoIncrement ? " identity" : "");
            }
            foreach (Constraint constraint in customers.Constraints)
            {
                var unique = (UniqueConstraint)constraint;
                Console.WriteLine("{0} {1}", unique.IsPrimaryKey ? "Primary key" : "Unique constraint " + unique.ConstraintName, unique.Columns[0].ColumnName);
            }
            Print(customers);

            customers.Rows[0]["Name"] = "Alfreds Futterkiste";
            // Null takes the first column's default, which for an auto-increment column is its
            // next generated value; the other values follow the column order.
            customers.Rows.Add(null, "DUMON", "Du monde entier", DateTime.UtcNow);
            // Delete only marks the row, so Update can send a DELETE for it.
            customers.Rows[1].Delete();
            provider.Update(dataSet, adapter);

            dataSet = new DataSet();
            provider.Fill(dataSet, "Customers", "SELECT * FROM Customers");
            Print(dataSet.Tables["Customers"]);
            return 0;
        }
        catch (SqlException exception)
        {
            // Only HandledQuitAppWarning gives exit code 1; Ignored, which Handle also returns
            // when no handler claims the exception, rethrows it.
            if (ExceptionHandler.Handle(exception) == ExceptionHandler.Action.HandledQuitAppWarning)
            {
                return 1;
            }
            throw;
        }
    }

    static void Print(DataTable table)
    {
        foreach (DataRow row in table.Rows)
        {
            Console.WriteLine("  {0}", String.Join(" | ", row.ItemArray));
        }
    }
}
