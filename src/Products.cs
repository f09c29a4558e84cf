using System.Data;

namespace DataAccess
{
	// The DataSet that getProducts fills; GetProducts_sp gives its columns.
	public class Products : DataSet
	{
		public Products ()
		{
			Tables.Add("Products");
		}

		public DataTable ProductsTable
		{
			get { return Tables["Products"]; }
		}
	}
}
