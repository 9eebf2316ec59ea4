/*
 * Runs one fixed sequence through SQLDBObject and then OLEDBObject, each on its own table: it
 * recreates the table, inserts two rows, defines and calls a stored procedure, runs a
 * two-statement transaction, and then prints the rows and the qty total. Both objects share one
 * connection string; the OLE DB one gets the SQLOLEDB provider prefixed.
 */
using System;
using System.Data;
using HX_DAL;
using HX_IDAL;

// Runs the same steps through SQLDBObject and OLEDBObject against a running SQL Server (or its stand-in),
// given its connection string, e.g. "Data Source=127.0.0.1,14330;User ID=sa;Password=x;Encrypt=false".
string connection = args[0];
foreach (var (table, db) in new (string, IDbObject)[] {
    ("sql_fruit", new SQLDBObject(connection)),
    ("ole_fruit", new OLEDBObject("Provider=SQLOLEDB;" + connection)) })
{
    Console.WriteLine($"== {db.GetType().Name}");
    db.ExecuteNonQuery($"DROP TABLE IF EXISTS {table}");
    db.ExecuteNonQuery($"CREATE TABLE {table} (name nvarchar(50), qty int)");
    Console.WriteLine("inserted: " + db.ExecuteNonQuery($"INSERT INTO {table} VALUES ('apple', 3), ('pear', 5)"));
    db.ExecuteNonQuery($"CREATE PROCEDURE add_{table} @name nvarchar(50), @qty nvarchar(10) AS INSERT INTO {table} VALUES (@name, @qty)");
    Console.WriteLine("procedure: " + db.ExecuteNonQuery($"add_{table}", new[] { "@name", "@qty" }, new[] { "plum <ripe>", "7" }));
    // Adds one to apple (3 to 4) and deletes pear, so with plum stored as 7 the printout is apple
    // 4, plum 7 and a total of 11.
    Console.WriteLine("transaction: " + db.ExcuteTrans(new[] {
        $"UPDATE {table} SET qty = qty + 1 WHERE name = 'apple'",
        $"DELETE FROM {table} WHERE name = 'pear'" }));
    foreach (DataRow row in db.ExcuteDataTable($"SELECT name, qty FROM {table} ORDER BY name").Rows)
        Console.WriteLine($"  {row["name"]}: {row["qty"]}");
    Console.WriteLine("total: " + db.ExcuteScalar($"SELECT sum(qty) FROM {table}"));
}
