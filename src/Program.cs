/*
 * Fills in entity rows and their hkey values in a SQL Server database from a console program with
 * two modes. With no arguments, Main pages through tmp_missingents by ascending id, inserts one
 * entity per row, links the job with that same id to it, and deletes the matching
 * tmp_missing_low_prices row. With "missing" as the first argument, Main_missing pages through
 * entities whose hkey is 0, gathers their job's mls_id, state and address attributes, and stores a
 * 64-bit value from GetHashCodeInt64 as hkey. Both modes run their SQL through ExecuteSQL and
 * GetDataTable, which open a new connection for each call.
 */
using System;
using System.Collections.Generic;
using System.Data; // for DataTable
using System.Data.SqlClient; // for SqlConnection and others
using System.Text.RegularExpressions;

namespace hKeys
{
    class Program
    {
        /// <summary>
        /// Read once at type initialization; if the GCrawlerProduction entry is absent the indexer
        /// returns null, and the first use of the class fails with a TypeInitializationException.
        /// </summary>
        private static string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["GCrawlerProduction"].ConnectionString;

        static void Main(string[] args)
        {
            // The literal first argument "missing" picks the hkey pass; any other argument, or
            // none, runs the insert pass below.
            if (args.Length > 0 && args[0] == "missing")
            {
                Main_missing(args);
                return;
            }
            string states = "AL|AK|AS|AZ|AR|CA|CO|CT|DE|DC|FM|FL|GA|GU|HI|ID|IL|IN|IA|KS|KY|LA|ME|MH|MD|MA|MI|MN|MS|MO|MT|NE|NV|NH|NJ|NM|NY|NC|ND|MP|OH|OK|OR|PW|PA|PR|RI|SC|SD|TN|TX|UT|VT|VI|VA|WA|WV|WI|WY";
            string[] stateCodes = null;
            int ind=0;
            stateCodes = states.Split('|');
            
            // Keyset paging: each batch asks for ids greater than the last one seen, so rows are
            // read once each in id order and no offset is needed.
            string lastid = "0";
            int count = 1;
            Random rnd=new Random();
            // count starts at 1 only so that the loop body runs at least once.
            while (count > 0)
            {
                count = 0;
                // The batch size is random, from 1 to 66539 rows, so only running out of rows
                // leaves count at 0 and ends the outer loop.
                var d2 = GetDataTable("select top "+rnd.Next(1, 66540)+" * from tmp_missingents where id>@lastid order by id",
                    new SqlParameter("@lastid", lastid));
                foreach (DataRow dr2 in d2.Rows)
                {
                    count++;
                    ind++;
                    lastid = dr2["id"].ToString();
                    string entity = dr2["url"].ToString();
                    
                    try
                    {
                        // The new entity's besturlid is the tmp row's id, and select @@identity
                        // returns the new entity id as a single-cell table, read on the next line.
                        var dt = GetDataTable(
                            "insert into entities (state,url,hkey,besturlid,dateupdated,datelastvisited) values(3,@url,0,@besturlid,getdate(),getdate()) ; select @@identity",
                            new SqlParameter("@url", entity), new SqlParameter("@besturlid", lastid));
                        string newid = dt.Rows[0][0].ToString();
                        // The job updated is the one whose id equals the tmp row id, so the job
                        // and the new entity point at each other.
                        ExecuteSQL(
                        "update jobs set listingstatus='not for sale', forentityid=@newid where id=@id",
                        new SqlParameter("@newid", newid), new SqlParameter("@id", lastid));
                        Console.WriteLine("hKey: " + ind + " ");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("!!!: " + ind + " ");
                    }
                    // This sits outside the try, so the row is deleted even when the insert or the
                    // update threw.
                    ExecuteSQL("delete  from tmp_missing_low_prices where id=@id ", new SqlParameter("@id", lastid));
                }
            }
        }
        /// <summary>
        /// Number of workers Main_missing starts; each gets an index ig from 0 to pls - 1.
        /// </summary>
        private static int pls = 1 ; // parallel loops
        
        static void Main_missing(string[] args)
        {
            // Shared across workers and changed only through Interlocked.Increment, so it counts
            // matched entities without losing updates.
            long ind = 0;
            System.Threading.Tasks.Parallel.For(0, pls, ig =>
            {

                string lastid = "0";
                // Runs until a page comes back empty; an exception is printed and the loop asks
                // again from the current lastid.
                while (true)
                {
                    try
                    {
                        Console.Write(".");
                        var d = GetDataTable("select top 10 * from entities where hkey=0 and besturlid<>0 and id>@lastid" +
                                             "\r\n" +
                                             "--and id between " + (200000000 + ig*(2728497/pls)) + " and " +
                                             (200000000 + (ig + 1)*(2728497/pls)) +
                                             "\r\n   order by id",
                                             new SqlParameter("@lastid", lastid));
                        if (d.Rows.Count == 0)
                            break;
                        foreach (DataRow dr in d.Rows)
                        {
                            // Set before the attribute query, so an entity that lacks attributes
                            // or throws is still skipped on the next page rather than read again.
                            lastid = dr["id"].ToString();
                            // Joins the entity to the job that both points back at it
                            // (ForEntityID) and is its BestURLID, and returns one row per mls_id,
                            // state or address attribute value.
                            var d2 = GetDataTable(
                                "select at.Name aname,eav.Value,e.id\r\n"+
                "from (select * from jobs where ForEntityID =@id) j \r\n"+
"inner join (select * from Entities where id=@id ) e on e.BestURLID=j.id\r\n" +
"left outer join JobStates js on js.ID=j.State\r\n"+
"left outer join EntityStates es on es.ID=e.State\r\n"+
"inner join JobsAttributesValues eav on eav.JobID=j.ID\r\n"+
"inner join AttributeTypes at on at.ID=eav.AttributeTypeID\r\n"+
"where ForEntityID =@id\r\n"+
"and at.name in('mls_id','state','address')\r\n",
                                new SqlParameter("@id", lastid)
);
                            if (d2.Rows.Count > 0)
                            {
                                string mls_id = "";
                                string state = "";
                                string address = "";
                                // If a name appears more than once, the last row read wins.
                                foreach (DataRow dr2 in d2.Rows)
                                {
                                    if (dr2["aname"].ToString() == "mls_id") mls_id = dr2["value"].ToString();
                                    if (dr2["aname"].ToString() == "state") state = dr2["value"].ToString();
                                    if (dr2["aname"].ToString() == "address") address = dr2["value"].ToString();
                                }
                                if (!string.IsNullOrEmpty(mls_id) && !string.IsNullOrEmpty(state) &&
                                    !string.IsNullOrEmpty(address))
                                {
                                    System.Threading.Interlocked.Increment(ref ind);
                                    // For example, the address "12 Oak St, 90210" yields "12", not
                                    // the postal code, because only the first digit run is taken.
                                    string zip = Regex.Match(address, @"\d+").Value; // First run of digits
                                    if (!string.IsNullOrEmpty(zip))
                                    {
                                        // Hyphens are dropped so "AB-123" and "AB123" give the
                                        // same key text; with state TX and zip 12 the hashed text
                                        // is "TX_AB123_12".
                                        mls_id = mls_id.Replace("-", "");
                                        string full_hash =
                                        GetHashCodeInt64(state + "_" + mls_id + "_" + zip).ToString();
                                        // full_hash is a decimal Int64 built in code, so it is
                                        // placed into the SQL text while the id is passed as a
                                        // parameter.
                                        ExecuteSQL("update entities set hkey='" + full_hash + "' where id=@id",
                                            new SqlParameter("@id", lastid));

                                        Console.WriteLine("hKey: " + ind + " " + state + " " + mls_id + " " + address +
                                                          "   " + full_hash + "[" + ig + "]");
                                    }

                                    else
                                        Console.WriteLine("!! : " + ind + " " + state + " " + mls_id + " " + address);
                                }
                                else
                                    Console.WriteLine("!! : " + ind + " " + state + " " + mls_id + " " + address);

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Returns 0 for null or empty text; otherwise encodes the text as UTF-16 little-endian,
        /// takes its SHA-256 digest, reads three 8-byte slices as Int64 in the machine's byte order
        /// and XORs them.
        /// </summary>
        public static System.Int64 GetHashCodeInt64(string strText)
        {
            System.Int64 HashCode = 0;

            if (!string.IsNullOrEmpty(strText))
            {
                //Unicode Encode Covering all characterset
                byte[] byteContents = System.Text.Encoding.Unicode.GetBytes(strText);
                using System.Security.Cryptography.SHA256 hash =
                new System.Security.Cryptography.SHA256CryptoServiceProvider();
                byte[] hashText = hash.ComputeHash(byteContents);

                //32Byte hashText separate
                //hashCodeStart = 0~7  8Byte
                //hashCodeMedium     = 8~15  8Byte
                //hashCodeEnd     = 24~31  8Byte
                //and Fold
                System.Int64 hashCodeStart = System.BitConverter.ToInt64(hashText, 0);
                System.Int64 hashCodeMedium = System.BitConverter.ToInt64(hashText, 8);
                System.Int64 hashCodeEnd = System.BitConverter.ToInt64(hashText, 24);
                HashCode = hashCodeStart ^ hashCodeMedium ^ hashCodeEnd;
            };
            return HashCode;
        }

        /// <summary>
        /// Each call opens and disposes its own connection; callers pass newly built SqlParameter
        /// objects, since a parameter already held by another command's collection cannot be added
        /// again.
        /// </summary>
        private static void ExecuteSQL(string sql, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static DataTable GetDataTable(string sql)
        {
            // Forwards to the overload with an empty parameter array.
            return GetDataTable(sql, new SqlParameter[0]);
        }

        private static DataTable GetDataTable(string sql, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    conn.Open();

                    using (var rdr = cmd.ExecuteReader())
                    {
                        var dt = new DataTable();
                        // Load reads every row before the connection closes, so the returned table
                        // stays usable after the using blocks dispose the reader and connection.
                        dt.Load(rdr);


                        conn.Close();
                        return dt;
                    }
                }
            }
        }
    }
}
