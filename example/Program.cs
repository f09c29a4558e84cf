/*
 * Loads all customers and products through DataAccess and prints them. If the credit card check
 * passes, it orders one unit of the first product for the first customer and lowers that product's
 * stock, under one transaction so both changes commit together.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DataAccess.Example
{
	// The front end's order flow. Usage: mono example.exe CONNECTION-STRING
	class Program
	{
		static void Main (string[] args)
		{
			DataAccess data = new DataAccess();
			SqlConnection conn = new SqlConnection(args[0]);
			Customers customers = new Customers();
			Products products = new Products();
			data.getCustomers(conn, customers);
			data.getProducts(conn, products);
			foreach (DataRow row in customers.CustomersTable.Rows)
				Console.WriteLine("Customer {0}: {1}", row["CustomerID"], row["CompanyName"]);
			foreach (DataRow row in products.ProductsTable.Rows)
				Console.WriteLine("Product {0}: {1} at {2}, {3} in stock", row[0], row[1], row[2], row[3]);
			if (!data.checkCreditCard())
			{
				Console.WriteLine("The credit card was refused.");
				return;
			}
			// Rows[0] throws if either table is empty.
			DataRow customer = customers.CustomersTable.Rows[0], product = products.ProductsTable.Rows[0];
			int productID = Convert.ToInt32(product[0]);
			// BeginTransaction needs an open connection.
			conn.Open();
			SqlTransaction trans = conn.BeginTransaction();
			// Product columns are read by position: 0 is the ID and 2 the unit price; the discount
			// is 0.
			data.newOrder(conn, trans, (string) customer[0], productID, 1, Convert.ToDouble(product[2]), 0);
			data.adjustInventory(conn, trans, 1, productID);
			trans.Commit();
			conn.Close();
			Console.WriteLine("The card passed: ordered 1 {0} for {1}.", product[1], customer[1]);
		}
	}
}
