using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace hKeys.Tests
{
    // Each test starts the stand-in for .\Prod1 on a fresh database, then the built program as a
    // user starts it. They share UDP port 1434, so they stay in one class and run one at a time.
    public class JobTests
    {
        /// <summary>
        /// Ids 5 and 9 appear in both tmp_missingents and tmp_missing_low_prices, and 7 appears
        /// only in tmp_missing_low_prices, so the tests can check that 7 is left alone.
        /// </summary>
        private const string Job1Data =
            "insert into tmp_missingents (id, url) values (5, 'http://a/5'), (9, 'http://a/9');\n" +
            "insert into tmp_missing_low_prices (id) values (5), (7), (9);\n" +
            "insert into jobs (id, listingstatus, forentityid, State) values (5, 'for sale', 0, 1), (7, 'for sale', 0, 1), (9, 'for sale', 0, 1);\n";

        [Fact]
        public void Job1AddsAnEntityForEachMissingRow()
        {
            string database = Path.GetTempFileName();
            string output = Run(database, Job1Data, "");

            Assert.Contains("hKey: 1 \nhKey: 2 \n", output);
            // Only rows the program wrote have a dateupdated, and new entities 1 and 2 take the
            // urls of jobs 5 and 9, with besturlid set to the job id.
            Assert.Equal("1,3,http://a/5,0,5;2,3,http://a/9,0,9", Query(database, "select id, state, url, hkey, besturlid from entities where dateupdated is not null"));
            // Jobs 5 and 9 become not for sale and point at their new entities, while job 7 keeps
            // its seeded values.
            Assert.Equal("5,not for sale,1;7,for sale,0;9,not for sale,2", Query(database, "select id, listingstatus, forentityid from jobs order by id"));
            Assert.Equal("7", Query(database, "select id from tmp_missing_low_prices"));
        }

        [Fact]
        public void Job1DeletesEvenWhenTheInsertFails()
        {
            string database = Path.GetTempFileName();
            string output = Run(database, Job1Data + "drop table entities;", "");

            Assert.Contains("!!!: 1 \n!!!: 2 \n", output);
            Assert.Equal("5,for sale,0;7,for sale,0;9,for sale,0", Query(database, "select id, listingstatus, forentityid from jobs order by id"));
            Assert.Equal("7", Query(database, "select id from tmp_missing_low_prices"));
        }

        [Fact]
        public void Job1TakesItsConnectionFromTheSetting()
        {
            // The setting is edited in place in the build output and restored in finally, even
            // when Run throws.
            string config = Path.Combine(AppContext.BaseDirectory, "hKeys.dll.config");
            string setting = File.ReadAllText(config);
            string database = Path.GetTempFileName();
            try
            {
                // Nothing listens on port 1, so a program that reads its setting reaches no database.
                File.WriteAllText(config, setting.Replace(@"Data Source=.\Prod1", "Data Source=tcp:127.0.0.1,1;Connect Timeout=1"));
                Run(database, Job1Data, "");
            }
            finally
            {
                File.WriteAllText(config, setting);
            }
            Assert.Equal("", Query(database, "select id from entities"));
        }

        [Fact]
        public void Job2StoresTheHashOfStateMlsAndZip()
        {
            string database = Path.GetTempFileName();
            // The entities get ids 1 to 3, which jobs 11 to 13 point at through forentityid, and
            // job 13 has no address.
            string output = Run(database,
                "insert into entities (state, url, hkey, besturlid) values (3, 'u', 0, 11), (3, 'u', 0, 12), (3, 'u', 0, 13);\n" +
                "insert into jobs (id, listingstatus, forentityid, State) values (11, 'x', 1, 1), (12, 'x', 2, 1), (13, 'x', 3, 1);\n" +
                "insert into AttributeTypes (ID, Name) values (1, 'mls_id'), (2, 'state'), (3, 'address');\n" +
                "insert into JobsAttributesValues (JobID, AttributeTypeID, Value) values (11, 1, 'AB-12'), (11, 2, 'CA'), (11, 3, '123 Main St Apt 4'), " +
                "(12, 1, 'CD-3'), (12, 2, 'NY'), (12, 3, 'Main St'), (13, 1, 'EF-4'), (13, 2, 'TX');\n",
                "missing");

            // 6625938130021660086 is the hash of "CA_AB12_123", worked out apart from the program.
            Assert.Contains("hKey: 1 CA AB12 123 Main St Apt 4   6625938130021660086[0]\n!! : 2 NY CD-3 Main St\n!! : 2 TX EF-4 \n", output);
            // Only entity 1 gets a hash, and entities 2 and 3 keep 0, matching the two lines that
            // begin with "!! :".
            Assert.Equal("6625938130021660086;0;0", Query(database, "select hkey from entities order by id"));
        }

        private static string Run(string database, string data, string arguments)
        {
            string root = AppContext.BaseDirectory;
            // The loop climbs parent directories, and if no src/schema.sql is found,
            // GetDirectoryName eventually gives null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "src", "schema.sql")))
                root = Path.GetDirectoryName(root);
            string script = Path.GetTempFileName();
            File.WriteAllText(script, data);
            var server = Start("SqlServer.dll " + database + " " + Path.Combine(root, "src", "schema.sql") + " " + script);
            try
            {
                // The server prints its line only after its listener is started and UDP port 1434
                // is bound, so the program can find it.
                server.StandardOutput.ReadLine();
                var program = Start("hKeys.dll " + arguments);
                // Reading the output before waiting keeps the program from stalling on a full
                // output pipe.
                var output = program.StandardOutput.ReadToEndAsync();
                bool exited = program.WaitForExit(60000);
                if (!exited)
                    program.Kill();
                Assert.True(exited, "the program did not end within a minute: " + output.Result);
                return output.Result;
            }
            finally
            {
                // The server loops forever, so it must be killed, and waiting makes sure it has
                // exited before the next test starts.
                server.Kill();
                server.WaitForExit();
            }
        }

        private static Process Start(string arguments)
        {
            var start = new ProcessStartInfo("dotnet", arguments) { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            return Process.Start(start);
        }

        private static string Query(string database, string sql)
        {
            // Pooling is off so that the file is released once each query ends.
            using (var conn = new SqliteConnection("Data Source=" + database + ";Pooling=False"))
            {
                conn.Open();
                using (var rdr = new SqliteCommand(sql, conn).ExecuteReader())
                {
                    var rows = new List<string>();
                    while (rdr.Read())
                    {
                        var values = new object[rdr.FieldCount];
                        rdr.GetValues(values);
                        // A null value joins as an empty string, and an empty result gives "".
                        rows.Add(string.Join(",", values));
                    }
                    return string.Join(";", rows);
                }
            }
        }
    }
}
