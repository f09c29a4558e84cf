using System;
using System.Data;
using System.Data.SqlClient;

namespace DataAccess
{
	public class DataAccess
	{

		public DataAccess ()
		{}

		public void getCustomers (SqlConnection conn, Customers customerDS)
		{
			SqlDataAdapter custDA = new SqlDataAdapter("GetCustomers_sp", conn);
			
			try
			{			
				// Map the Tables Custmers -> "Customers" and Products -> "Products", 
				// to connect the columns in the Dataset to the DataDapter.
				if (custDA.TableMappings.Contains("Table") == false)                            
					custDA.TableMappings.Add("Table", customerDS.CustomersTable.TableName);

				// Fill opens the connection itself when it is closed. The finally block closes the
				// connection either way, including one the caller opened.
				custDA.Fill(customerDS);

				conn.Close();
				custDA.Dispose();
			}
			finally
			{
				// This runs again after a successful Close, so it must tolerate an already closed
				// connection and adapter.
				if (conn.State == ConnectionState.Open) { conn.Close(); }
				if(custDA != null) { custDA.Dispose(); }
			}
		}
			
		public void getProducts (SqlConnection conn, Products productDS)
		{
			SqlDataAdapter productDA = new SqlDataAdapter("GetProducts_sp", conn);
			
			try
			{						
				// Map the Tables Custmers -> "Customers" and Products -> "Products", 
				// to connect the columns in the Dataset to the DataDapter.
				if (productDA.TableMappings.Contains("Table") == false)
					productDA.TableMappings.Add("Table", productDS.ProductsTable.TableName);

				productDA.Fill(productDS);

				conn.Close();
				productDA.Dispose();
			}
			finally
			{
				if (conn.State == ConnectionState.Open) { conn.Close(); }
				if(productDA != null) { productDA.Dispose(); }
			}
		}

		public bool newOrder (SqlConnection conn, string customerID, int productID, 
			int requestedQty, double unitPrice, double discount)
		{
			SqlCommand newOrderMaster, newOrderDetail = new SqlCommand();
			long newOrderID;

			// First, create an order record
			newOrderMaster = setupNewOrderCommand(conn, customerID);
			try
			{							
				// The master row must go first because the detail row needs its generated OrderID.
				newOrderMaster.ExecuteNonQuery();				

				// Get the OrderID for the newly created order
				newOrderID = (long) newOrderMaster.Parameters["@iOrderID"].Value;

				// Next insert a new order detail record
				newOrderDetail = setupNewOrderDetailCommand(conn, newOrderID, productID, unitPrice, requestedQty, discount);
				newOrderDetail.ExecuteNonQuery();

				// Returns true on success; every failure reaches the caller as an exception, never
				// as false.
				return true;
			}
			finally
			{
				if(newOrderMaster != null) { newOrderMaster.Dispose(); }
				if(newOrderDetail != null) { newOrderDetail.Dispose(); }
			}
		}

		public bool newOrder (SqlConnection conn, SqlTransaction trans, string customerID, int productID, 
						int requestedQty, double unitPrice, double discount)
		{
			// The detail command starts as an empty command so that the finally block can dispose
			// it when the master insert fails.
			SqlCommand newOrderMaster, newOrderDetail = new SqlCommand();
			long newOrderID;

			// First, create an order record
			newOrderMaster = setupNewOrderCommand(conn, customerID);
			try
			{						
				// A command on a connection with a pending transaction must have that transaction
				// set, or ExecuteNonQuery throws.
				newOrderMaster.Transaction = trans;
				newOrderMaster.ExecuteNonQuery();				

				// Get the OrderID for the newly created order
				newOrderID = (long) newOrderMaster.Parameters["@iOrderID"].Value;

				// Next insert a new order detail record
				newOrderDetail = setupNewOrderDetailCommand(conn, newOrderID, productID, unitPrice, requestedQty, discount);
				// This joins the same transaction as the master insert, so the caller can commit
				// or roll back both rows together.
				newOrderDetail.Transaction = trans;
				newOrderDetail.ExecuteNonQuery();

				return true;
			}
			finally
			{
				if(newOrderMaster != null) { newOrderMaster.Dispose(); }
				if(newOrderDetail != null) { newOrderDetail.Dispose(); }
			}
		}

		public bool adjustInventory(SqlConnection conn, int requestedQty, int productID)
		{					
			SqlCommand updCMD	= setupInventoryCommand(conn, requestedQty, productID);

			try
			{				
				updCMD.ExecuteNonQuery();
				
				return true;
			}
			finally
			{
				if(updCMD != null) { updCMD.Dispose(); }
			}
		}

		public bool adjustInventory(SqlConnection conn, SqlTransaction trans, int requestedQty, int productID)
		{
			SqlCommand updCMD;

			updCMD = setupInventoryCommand(conn, requestedQty, productID);
			try
			{
				// Required when the caller holds an open transaction on this connection; it keeps
				// the stock change inside that transaction.
				updCMD.Transaction = trans;
				updCMD.ExecuteNonQuery();
				return true;
			}
			finally
			{
				if(updCMD != null) { updCMD.Dispose(); }
			}
		}

		public bool checkCreditCard()
		{
			Random creditValue = new Random(DateTime.Now.Millisecond);			

			// Business rule: about half of the time, the credit card will check out
			if (creditValue.Next(0,9) < 5) 
			{				
				return true;
			} // if					
			else 
			{						
				return false;
			} // if-else
		}

		/********************************/
		/* Utility Private Methods  */
		/********************************/
		private SqlCommand setupNewOrderCommand(SqlConnection conn, string customerID)
		{						
			// The command is left unopened and untransacted. The caller supplies the open
			// connection and any transaction.
			SqlCommand newOrderMaster = new SqlCommand("InsertOrder_sp", conn);

			// #### Executed with ExecuteNonQuery
			// #### and an output parmater

			newOrderMaster.CommandType = CommandType.StoredProcedure;			

			// Add parameters
			newOrderMaster.Parameters.Add("@iOrderID", SqlDbType.BigInt);						
			newOrderMaster.Parameters["@iOrderID"].Direction = ParameterDirection.Output;
			newOrderMaster.Parameters.Add("@cCustomerID", customerID);
			
			return newOrderMaster;
		}
		
		private SqlCommand setupNewOrderDetailCommand(SqlConnection conn, long newOrderID, int productID,
			double unitPrice, int requestedQty, double discount)
		{										
			SqlCommand newOrderDetail = new SqlCommand("AddNewDetail_sp", conn);

			// #### Executed with ExecuteNonQuery

			newOrderDetail.CommandType = CommandType.StoredProcedure;			

			// Add parameters
			newOrderDetail.Parameters.Add("@iOrderID", newOrderID);
			newOrderDetail.Parameters.Add("@iProductID", productID);
			// Passing the doubles without a SqlDbType lets the provider infer the parameter types
			// from the values.
			newOrderDetail.Parameters.Add("@mnUnitPrice", unitPrice);
			newOrderDetail.Parameters.Add("@iQuantity", requestedQty);
			newOrderDetail.Parameters.Add("@fDiscount", discount);
						
			return newOrderDetail;
		}

		private SqlCommand setupInventoryCommand(SqlConnection conn, int requestedQty, int productID)
		{													            
			// Stock is not checked against the request, so UnitsInStock can go negative. An
			// unknown ProductID updates no rows and still counts as success.
			string SQL1 = "UPDATE Products SET UnitsInStock = UnitsInStock - @iQuantity" + 
				" WHERE ProductID = @iProductID";
			
			SqlCommand updCMD = new SqlCommand(SQL1, conn);
			updCMD.Parameters.Add("@iQuantity", SqlDbType.Int).Value = requestedQty;
			updCMD.Parameters.Add("@iProductID", SqlDbType.Int).Value = productID;
			
			return updCMD;
		}
	}
}
