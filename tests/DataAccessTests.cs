/*
 * Tests DataAccess against a server process that the Server fixture starts once for the whole
 * class. Each test opens its own connection and disposes of it afterwards. Scalar and Stock read
 * values back for the assertions. The database is not reset between tests, so tests compare
 * changes against readings taken before they act.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DataAccess.Tests
{
	// Runs the SQL Server stand-in, with a fresh database, while the tests run.
	public class Server : IDisposable
	{
		/// <summary>
		/// The working directory goes four levels up from the build output so that the relative
		/// script and schema paths resolve.
		/// </summary>
		Process process = Process.Start(new ProcessStartInfo("python3", "stubs/sqlserver.py src/schema.sql 14333")
			{ WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."), UseShellExecute = false, RedirectStandardOutput = true });

		public Server ()
		{
			// Blocks until the process writes its first line, so that no test connects earlier.
			process.StandardOutput.ReadLine();
		}

		public void Dispose ()
		{
			process.Kill();
		}
	}

	public class DataAccessTests : IClassFixture<Server>, IDisposable
	{
		DataAccess data = new DataAccess();
		SqlConnection conn = new SqlConnection("Data Source=127.0.0.1,14333;User ID=test;Password=test");

		public DataAccessTests ()
		{
			conn.Open();
		}

		public void Dispose ()
		{
			conn.Dispose();
		}

		int Scalar (string sql)
		{
			return Convert.ToInt32(new SqlCommand(sql, conn).ExecuteScalar());
		}

		int Stock (int productID)
		{
			return Scalar("SELECT UnitsInStock FROM Products WHERE ProductID = " + productID);
		}

		[Fact]
		public void GetCustomersFillsTheTableAndClosesTheConnection ()
		{
			Customers customers = new Customers();
			data.getCustomers(conn, customers);
			// The connection was opened by the constructor, yet getCustomers is expected to leave
			// it closed.
			Assert.Equal(ConnectionState.Closed, conn.State);
			Assert.Equal(2, customers.CustomersTable.Rows.Count);
			Assert.Equal("Bon app", customers.CustomersTable.Select("CustomerID = 'BONAP'")[0]["CompanyName"]);
		}

		[Fact]
		public void GetProductsFillsTheTableWithTheStock ()
		{
			Products products = new Products();
			// The connection is closed first, so this checks that getProducts works when handed a
			// closed connection.
			conn.Close();
			data.getProducts(conn, products);
			DataRow tofu = products.ProductsTable.Select("ProductID = 3")[0];
			Assert.Equal(3, products.ProductsTable.Rows.Count);
			Assert.Equal("Tofu", tofu["ProductName"]);
			Assert.Equal(35, Convert.ToInt32(tofu["UnitsInStock"]));
		}

		[Fact]
		public void NewOrderInsertsTheOrderAndItsLine ()
		{
			Assert.True(data.newOrder(conn, "BONAP", 3, 4, 23.25, 0.25));
			IDataReader line = new SqlCommand("SELECT o.CustomerID, d.ProductID, d.UnitPrice, d.Quantity, d.Discount"
				+ " FROM Orders o JOIN [Order Details] d ON d.OrderID = o.OrderID"
				+ " WHERE o.OrderID = (SELECT MAX(OrderID) FROM Orders)", conn).ExecuteReader();
			Assert.True(line.Read());
			// Joining the five columns checks them all in one comparison, for example "BONAP 3
			// 23.25 4 0.25".
			Assert.Equal("BONAP 3 23.25 4 0.25", string.Join(" ", line[0], line[1], line[2], line[3], line[4]));
			Assert.False(line.Read());
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void OrderAndStockChangeShareTheCallersTransaction (bool commit)
		{
			// These counts are taken before the transaction starts, so the expected values can be
			// stated relative to them.
			int orders = Scalar("SELECT COUNT(*) FROM Orders"), stock = Stock(2);
			SqlTransaction trans = conn.BeginTransaction();
			Assert.True(data.newOrder(conn, trans, "ALFKI", 2, 5, 19, 0));
			Assert.True(data.adjustInventory(conn, trans, 5, 2));
			if (commit) { trans.Commit(); } else { trans.Rollback(); }
			Assert.Equal(commit ? orders + 1 : orders, Scalar("SELECT COUNT(*) FROM Orders"));
			Assert.Equal(commit ? stock - 5 : stock, Stock(2));
		}

		[Fact]
		public void AdjustInventoryTakesTheQuantityOffThatProductAlone ()
		{
			int first = Stock(1), second = Stock(2);
			Assert.True(data.adjustInventory(conn, 7, 1));
			// Product 999 matches no row but still returns true, and stock elsewhere must not
			// move.
			Assert.True(data.adjustInventory(conn, 7, 999));
			Assert.Equal(first - 7, Stock(1));
			Assert.Equal(second, Stock(2));
		}

		[Fact]
		public void CheckCreditCardGivesBothAnswers ()
		{
			int passed = 0;
			// Calls are spaced 2 ms apart. The range 1 to 99 requires at least one pass and at
			// least one refusal.
			for (int i = 0; i < 100; i++, Thread.Sleep(2))
				passed += data.checkCreditCard() ? 1 : 0;
			Assert.InRange(passed, 1, 99);
		}

		[Fact]
		public void NewOrderForAnUnknownCustomerThrows ()
		{
			// The insert fails for an unknown customer, and the SqlException reaches the caller.
			Assert.Throws<SqlException>(() => data.newOrder(conn, "NOONE", 1, 1, 18, 0));
		}
	}
}
