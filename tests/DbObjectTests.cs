/*
 * Runs both IDbObject implementations through the same theories, and each case starts its own
 * TdsServer on a free port. Each client is built from a read connection string and a write
 * connection string. The assertions check the numbers the library returns (affected rows, scalars,
 * tables and their column types). They also check that failures surface as exceptions without
 * leaving client sockets open, and that reads and writes reach the databases named by their own
 * connection strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using HX_DAL;
using HX_IDAL;
using SqlServer;
using Xunit;

// Each test runs through an IDbObject, SQLDBObject ("sql") or OLEDBObject ("ole"), against the SQL Server
// stand-in, each stand-in on a SQLite file of its own.
public class DbObjectTests
{
    /// <summary>
    /// Port 0 lets the system pick a free port, read back through Port, and a fresh GUID file name
    /// keeps each server's SQLite data apart from every other test's.
    /// </summary>
    private static TdsServer StandIn() => new TdsServer(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));

    // No pooling: a later stand-in may get a port of an earlier one, whose pooled sessions still run.
    private static string ConnectionString(string kind, int port) => (kind == "ole" ? "Provider=SQLOLEDB;" : "")
        + $"Data Source=127.0.0.1,{port};User ID=sa;Password=stand-in;Encrypt=false;Pooling=false";

    /// <summary>
    /// The first connection string serves reads and the second serves writes, as
    /// ReadsAndWritesReachTheirOwnDatabases checks; most tests pass the same port twice.
    /// </summary>
    private static IDbObject Db(string kind, int read, int write) => kind == "ole"
        ? new OLEDBObject(ConnectionString(kind, read), ConnectionString(kind, write))
        : new SQLDBObject(ConnectionString(kind, read), ConnectionString(kind, write));

    // Client sockets still connected to the stand-in: a connection that a call leaves open shows here.
    private static int OpenConnections(TdsServer server) => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
        .Count(c => c.State == TcpState.Established && c.RemoteEndPoint.Port == server.Port);

    [Theory]
    [InlineData("sql")]
    [InlineData("ole")]
    public void MismatchedNamesAndValuesOpenNoConnection(string kind)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop(); // nothing listens there, so any connection attempt would throw
        IDbObject db = Db(kind, port, port);
        // Two names but one value: the test expects every overload to return null or 0 without
        // connecting, and ExcuteDataTable to throw with a NullReferenceException inside.
        string[] names = { "@a", "@b" }, values = { "x" };

        Assert.Null(db.ExcuteReader("p", names, values));
        Assert.Null(db.ExcuteScalar("p", names, values));
        Assert.Null(db.ExcuteDataSet("p", names, values));
        Assert.Equal(0, db.ExecuteNonQuery("p", names, values));
        var e = Assert.ThrowsAny<Exception>(() => db.ExcuteDataTable("p", names, values));
        Assert.IsType<NullReferenceException>(e.InnerException);
    }

    [Theory]
    [InlineData("sql")]
    [InlineData("ole")]
    public void SqlText(string kind)
    {
        using var server = StandIn();
        IDbObject db = Db(kind, server.Port, server.Port);

        // CREATE TABLE sends no row count, so ExecuteNonQuery yields -1; the insert counts 3 rows,
        // and the update counts 2 (ids 2 and 3).
        Assert.Equal(-1, db.ExecuteNonQuery("CREATE TABLE item (id int, name nvarchar(50), price float)"));
        Assert.Equal(3, db.ExecuteNonQuery("INSERT INTO item VALUES (1, 'pen', 1.5), (2, 'ink', 2.25), (3, 'pad', 4)"));
        Assert.Equal(2, db.ExecuteNonQuery("UPDATE item SET price = price * 2 WHERE id > 1"));

        var names = new List<string>();
        using (IDataReader reader = db.ExcuteReader("SELECT id, name FROM item ORDER BY id"))
            while (reader.Read())
                names.Add(reader.GetString(1));
        Assert.Equal(new[] { "pen", "ink", "pad" }, names);
        // count(*) comes back as long because the server sends every integer column as an 8-byte
        // integer.
        Assert.Equal(3L, db.ExcuteScalar("SELECT count(*) FROM item"));

        DataSet set = db.ExcuteDataSet("SELECT id FROM item; SELECT name FROM item WHERE id > 1");
        Assert.Equal(2, set.Tables.Count);
        Assert.Equal(3, set.Tables[0].Rows.Count);
        Assert.Equal(2, set.Tables[1].Rows.Count);

        DataTable table = db.ExcuteDataTable("SELECT id, name, price, CASE WHEN id > 1 THEN id END AS later FROM item ORDER BY id");
        Assert.Equal(typeof(long), table.Columns["id"].DataType);
        Assert.Equal(typeof(double), table.Columns["price"].DataType);
        // Row 1 is ink: the update doubles 2.25 to 4.5.
        Assert.Equal(4.5, table.Rows[1]["price"]);
        Assert.Equal("pad", table.Rows[2]["name"]);
        Assert.Equal(DBNull.Value, table.Rows[0]["later"]); // a NULL in a typed column
        // A table that can't be built (two columns of one name) still closes its connection.
        Assert.ThrowsAny<Exception>(() => db.ExcuteDataTable("SELECT id, id FROM item"));
        Assert.Equal(0, OpenConnections(server));

        // A failing statement reaches the caller, and the next call still runs.
        Assert.ThrowsAny<DbException>(() => db.ExcuteReader("SELECT * FROM missing"));
        Assert.Equal(3L, db.ExcuteScalar("SELECT count(*) FROM item"));
    }

    [Theory]
    [InlineData("sql", "it's <b>--")]
    [InlineData("ole", "it&quot;s &lt;b&gt;—")] // OLEDBObject passes each value through Filtration.ClearString
    public void StoredProcedures(string kind, string stored)
    {
        using var server = StandIn();
        IDbObject db = Db(kind, server.Port, server.Port);
        db.ExecuteNonQuery("CREATE TABLE note (id int, body nvarchar(200))");
        db.ExecuteNonQuery("CREATE PROCEDURE add_note @id nvarchar(10), @body nvarchar(200) AS INSERT INTO note VALUES (@id, @body)");
        db.ExecuteNonQuery("CREATE PROCEDURE get_notes @min nvarchar(10) AS SELECT id, body, CASE WHEN id > 1 THEN id END AS later FROM note WHERE id >= @min ORDER BY id");
        db.ExecuteNonQuery("CREATE PROCEDURE get_ids @min nvarchar(10) AS SELECT id, id FROM note WHERE id >= @min");
        string[] add = { "@id", "@body" }, get = { "@min" };

        Assert.Equal(1, db.ExecuteNonQuery("add_note", add, new[] { "1", "it's <b>--" }));
        Assert.Equal(1, db.ExecuteNonQuery("add_note", add, new[] { "2", "plain" }));

        var bodies = new List<string>();
        using (IDataReader reader = db.ExcuteReader("get_notes", get, new[] { "1" }))
            while (reader.Read())
                bodies.Add(reader.GetString(1));
        Assert.Equal(new[] { stored, "plain" }, bodies);
        // With @min 2 only note 2 matches, and the scalar is its first column, the id 2.
        Assert.Equal(2L, db.ExcuteScalar("get_notes", get, new[] { "2" }));
        Assert.Equal(2, db.ExcuteDataSet("get_notes", get, new[] { "1" }).Tables[0].Rows.Count);
        DataTable table = db.ExcuteDataTable("get_notes", get, new[] { "1" });
        Assert.Equal(stored, table.Rows[0]["body"]);
        Assert.Equal(DBNull.Value, table.Rows[0]["later"]);
        // get_ids returns two columns both named id, so the table can't be built, and the
        // connection must still be closed afterwards.
        Assert.ThrowsAny<Exception>(() => db.ExcuteDataTable("get_ids", get, new[] { "1" }));
        Assert.Equal(0, OpenConnections(server));
    }

    [Theory]
    [InlineData("sql")]
    [InlineData("ole")]
    public void Transaction(string kind)
    {
        using var server = StandIn();
        IDbObject db = Db(kind, server.Port, server.Port);
        db.ExecuteNonQuery("CREATE TABLE account (id int PRIMARY KEY, balance int)");

        // Two single-row inserts plus an update of two rows give 4.
        Assert.Equal(4, db.ExcuteTrans(new[] {
            "INSERT INTO account VALUES (1, 100)",
            "INSERT INTO account VALUES (2, 50)",
            "UPDATE account SET balance = balance - 10 WHERE id IN (1, 2)" }));
        // The second statement breaks the primary key: the whole batch is rolled back.
        Assert.Equal(0, db.ExcuteTrans(new[] {
            "INSERT INTO account VALUES (3, 10)",
            "INSERT INTO account VALUES (1, 0)" }));
        // Only the first batch's rows remain: balances 90 and 40, which sum to 130.
        Assert.Equal(2L, db.ExcuteScalar("SELECT count(*) FROM account"));
        Assert.Equal(130L, db.ExcuteScalar("SELECT sum(balance) FROM account"));
    }

    [Theory]
    [InlineData("sql")]
    [InlineData("ole")]
    public void ReadsAndWritesReachTheirOwnDatabases(string kind)
    {
        using var reads = StandIn();
        using var writes = StandIn();
        Db(kind, reads.Port, reads.Port).ExecuteNonQuery("CREATE TABLE t (v nvarchar(10)); INSERT INTO t VALUES ('read')");
        Db(kind, writes.Port, writes.Port).ExecuteNonQuery("CREATE TABLE t (v nvarchar(10))");
        IDbObject db = Db(kind, reads.Port, writes.Port);

        // Writes reach the second server and reads the first, so the scalar still sees only
        // 'read', while the write server ends up holding 'written' and 'trans'.
        Assert.Equal(1, db.ExecuteNonQuery("INSERT INTO t VALUES ('written')"));
        Assert.Equal(1, db.ExcuteTrans(new[] { "INSERT INTO t VALUES ('trans')" }));
        Assert.Equal("read", db.ExcuteScalar("SELECT v FROM t"));
        Assert.Single(db.ExcuteDataTable("SELECT v FROM t").Rows);
        Assert.Equal(2L, Db(kind, writes.Port, writes.Port).ExcuteScalar("SELECT count(*) FROM t"));
    }
}
