using System.Data;

namespace DataAccess
{
	// The DataSet that getCustomers fills; GetCustomers_sp gives its columns.
	public class Customers : DataSet
	{
		public Customers ()
		{
			Tables.Add("Customers");
		}

		public DataTable CustomersTable
		{
			get { return Tables["Customers"]; }
		}
	}
}
