/*
 * Runs SQL Server stored procedures against the "conSitUtil" connection string from the config
 * file. Each public call creates its own connection and command and disposes them before
 * returning. The procedure helper turns every Hashtable entry into a named parameter. The result
 * comes back as an int scalar, as nothing, or as a filled DataSet.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Renewaldropofflink
{
    public class DAL
    {
        private SqlCommand procedure(string sprcName, Hashtable ht, SqlConnection connection)
        {
            SqlCommand command = new SqlCommand(sprcName, connection);
            command.CommandType = CommandType.StoredProcedure;
            // Parameters are bound by name, so the Hashtable's unordered enumeration does not
            // matter; a null table throws here.
            foreach (DictionaryEntry entry in ht)
            {
                // Keys are used as parameter names exactly as given, and AddWithValue infers each
                // SQL type from the runtime type of the value.
                command.Parameters.AddWithValue(entry.Key.ToString(), entry.Value);
            }
            return command;
        }

        private SqlConnection connection()
        {
            return new SqlConnection(ConfigurationManager.ConnectionStrings["conSitUtil"].ConnectionString);
        }

        public int execute_sprc_with_return(string sprcName, Hashtable ht)
        {
            using (SqlConnection con = connection())
            using (SqlCommand command = procedure(sprcName, ht, con))
            {
                con.Open();
                // ExecuteScalar yields the first column of the first row. When there are no rows
                // it returns null, which Convert.ToInt32 turns into 0, but a DBNull value makes
                // Convert.ToInt32 throw.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public void execute_sprc(string sprcName, Hashtable ht)
        {
            using (SqlConnection con = connection())
            using (SqlCommand command = procedure(sprcName, ht, con))
            {
                con.Open();
                command.ExecuteNonQuery();
            }
        }

        public DataSet GetDataSetForPrc(string sprcName, Hashtable ht)
        {
            DataSet dataSet = new DataSet();
            using (SqlConnection con = connection())
            using (SqlDataAdapter adapter = new SqlDataAdapter(procedure(sprcName, ht, con)))
            {
                // Fill opens the closed connection itself and closes it again, which is why this
                // method has no Open call. Each result set the procedure returns becomes one table
                // in the DataSet.
                adapter.Fill(dataSet);
            }
            return dataSet;
        }
    }
}
