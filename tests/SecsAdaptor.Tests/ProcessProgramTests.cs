/*
 * Tests process program handling against the shared running program. S7F1, S7F3 and S7F5 work on
 * folders under Recipes, where a PPID names a folder and the body is a zip holding a RECIPE_LIST
 * XML whose PPBODY items are hex file contents. S7F17, S7F19, S7F23 and S7F25 work on the
 * Serial_Numbers table of Recipe.db. Helpers build the zip and XML bodies, send them from an
 * online host, and read results back from disk or straight from the database through SQL. Tests
 * that check equipment PC traffic or events first drain the EqPc and clear host primaries, because
 * earlier tests in the class leave traffic behind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using KgsCommon;
using Xunit;

namespace SecsAdaptor.Tests
{
    /// <summary>Process programs: recipe files under RecipePath (S7F1, S7F3, S7F5) and the
    /// recipe database (S7F17, S7F19, S7F23, S7F25).</summary>
    public class ProcessProgramTests : IClassFixture<ProgramFixture>
    {
        /// <summary>
        /// The twelve recipe columns in command order; S7F23 numbers them from 5001 upward, and
        /// ProcessCommandList is expected to hold exactly this many.
        /// </summary>
        private static readonly string[] cv_Columns =
        {
            "sLength", "sWidth", "transfer_speed", "Degreasing_Pressure", "Hydrochloric_Acid_Wash_Pressure",
            "Blower_Frequency", "DegreasingAddto_CumulativeArea", "DegreasingAddto_AddTime",
            "DegreasingAddto_EmissionTime", "Hydrochloric_Acid_Wash_CumulativeArea",
            "Hydrochloric_Acid_Wash_AddTime", "Hydrochloric_Acid_Wash_EmissionTime"
        };
        private readonly Adaptor cv_Adaptor;

        public ProcessProgramTests(ProgramFixture m_Fixture)
        {
            cv_Adaptor = m_Fixture.Adaptor;
        }

        /// <summary>
        /// Each PPID is a subfolder here, holding one file per RECIPE entry.
        /// </summary>
        private string Recipes
        {
            get { return Path.Combine(cv_Adaptor.Root, "Recipes"); }
        }

        /// <summary>A zip holding the text as one entry (none when null).</summary>
        private static byte[] Zip(string m_Text)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The archive leaves ms open and is disposed before ToArray, because the zip's
                // central directory is written on dispose; with null text the result is a valid
                // archive with no entries.
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    if (m_Text != null)
                    {
                        using (Stream entry = archive.CreateEntry("recipe.xml").Open())
                        {
                            byte[] data = Encoding.UTF8.GetBytes(m_Text);
                            entry.Write(data, 0, data.Length);
                        }
                    }
                }
                return ms.ToArray();
            }
        }

        private static string Unzip(byte[] m_Zip)
        {
            // Only the first entry is read, so an empty archive throws.
            using (ZipArchive archive = new ZipArchive(new MemoryStream(m_Zip), ZipArchiveMode.Read))
            using (StreamReader reader = new StreamReader(archive.Entries[0].Open()))
                return reader.ReadToEnd();
        }

        /// <summary>RECIPE_LIST of RECIPE {PPID, PPBODY as hex}, from name/text pairs.</summary>
        private static string RecipeXml(params string[] m_NameAndText)
        {
            StringBuilder sb = new StringBuilder("<RECIPE_LIST>");
            for (int i = 0; i < m_NameAndText.Length; i += 2)
            {
                // Each body becomes UTF-8 hex without dashes; for example "alpha" becomes
                // 616C706861.
                string hex = BitConverter.ToString(Encoding.UTF8.GetBytes(m_NameAndText[i + 1])).Replace("-", "");
                sb.Append("<RECIPE><PPID KGS_TYPE=\"A\">" + m_NameAndText[i] + "</PPID><PPBODY KGS_TYPE=\"B\">" + hex + "</PPBODY></RECIPE>");
            }
            return sb.Append("</RECIPE_LIST>").ToString();
        }

        private byte Download(string m_Ppid, byte[] m_Body)
        {
            // Sends S7F3 {PPID, PPBODY} from an online host and returns ACKC7 from S7F4.
            return cv_Adaptor.OnlineHost().Send(7, 3, Item.L(Item.A(m_Ppid), Item.B(m_Body))).RootItem.AsByte;
        }

        /// <summary>The equipment PC with what earlier tests left unread taken away.</summary>
        private EqPc QuietEqPc()
        {
            EqPc eqpc = cv_Adaptor.EqPc();
            // Reads and drops every "@" message until 300 ms pass with none.
            while (eqpc.WaitFor("@", 300) != null)
            {
            }
            return eqpc;
        }

        /// <summary>Runs SQL on the program's Recipe.db (through the SQLite library beside it);
        /// returns the first column of each row.</summary>
        private List<string> Sql(string m_Sql, params object[] m_Values)
        {
            // The SQLite provider is loaded by reflection from the program's bin folder and then
            // used only through IDbConnection.
            Type type = Assembly.LoadFrom(Path.Combine(cv_Adaptor.Root, "bin", "Mono.Data.Sqlite.dll")).GetType("Mono.Data.Sqlite.SqliteConnection");
            List<string> rows = new List<string>();
            using (IDbConnection conn = (IDbConnection)Activator.CreateInstance(type, "Data Source=" + cv_Adaptor.Config("Recipe.db")))
            {
                conn.Open();
                IDbCommand cmd = conn.CreateCommand();
                cmd.CommandText = m_Sql;
                // Values bind in order to the "?" placeholders of m_Sql.
                foreach (object value in m_Values)
                {
                    IDbDataParameter p = cmd.CreateParameter();
                    p.Value = value;
                    cmd.Parameters.Add(p);
                }
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    // Only column 0 of each row is kept, converted to a string.
                    while (reader.Read())
                        rows.Add(Convert.ToString(reader.GetValue(0)));
                }
            }
            return rows;
        }

        private void InsertRow(string m_Ppid)
        {
            // Inserts a minimal row: the PPID as Serial_Number and sLength 1, with the other
            // columns left to their defaults.
            Sql("INSERT INTO Serial_Numbers(Serial_Number, sLength) VALUES(?, ?)", m_Ppid, "1");
        }

        /// <summary>An S7F23 body: PPID, MDLN, SOFTREV and one command {CCODE, [column, unit, type, value]} per column.</summary>
        private static KSecsItem S7F23(string m_Ppid, IEnumerable<string> m_Columns, string m_Value)
        {
            // Command i has CCODE 5001 + i and the value m_Value followed by i as text; with "1"
            // the twelfth column (i = 11) gets "111", and with "7" the first gets "70".
            List<KSecsItem> cmds = m_Columns.Select((c, i) => Item.L(Item.U4((uint)(5001 + i)),
                Item.L(Item.A(c), Item.A("mm"), Item.A("D"), Item.A(m_Value + i)))).ToList();
            return Item.L(Item.A(m_Ppid), Item.A("SECSADPT"), Item.A("1.0.0"), Item.L(cmds.ToArray()));
        }

        [Fact]
        public void S7F1IsGranted()
        {
            // PPGNT 0 in S7F2 grants the request.
            Assert.Equal(0, cv_Adaptor.OnlineHost().Send(7, 1, Item.L(Item.A("P1"), Item.U4(100))).RootItem.AsByte);
        }

        [Fact]
        public void S7F3WritesEachRecipeAsAFile()
        {
            // One S7F3 writes both RECIPE entries as files in the DL3 folder, holding their
            // decoded text.
            Assert.Equal(0, Download("DL3", Zip(RecipeXml("a.rcp", "alpha", "b.rcp", "beta"))));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(Recipes, "DL3", "a.rcp")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(Recipes, "DL3", "b.rcp")));
        }

        [Fact]
        public void S7F3RejectsEscapingPpidsAndBadBodies()
        {
            // A PPID that climbs out of Recipes with either slash is refused with ACKC7 1, and
            // nothing is written outside.
            Assert.Equal(1, Download(@"..\OUT3", Zip(RecipeXml("x.rcp", "x"))));
            Assert.Equal(1, Download("../OUT3", Zip(RecipeXml("x.rcp", "x"))));
            // Entry names that climb out make the answer 1, but the plain entry in the same body
            // is still written.
            Assert.Equal(1, Download("ESC3", Zip(RecipeXml(@"..\y.rcp", "y", "../z.rcp", "z", "ok.rcp", "ok"))));
            Assert.True(File.Exists(Path.Combine(Recipes, "ESC3", "ok.rcp")));
            Assert.Empty(Directory.GetFileSystemEntries(cv_Adaptor.Root, "*OUT3*", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFileSystemEntries(cv_Adaptor.Root, "*y.rcp", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFileSystemEntries(cv_Adaptor.Root, "*z.rcp", SearchOption.AllDirectories));

            // A body that is not a zip gives 1, a zip with non-XML text or with no entry gives 2,
            // and XML without RECIPE items gives 3.
            Assert.Equal(1, Download("BAD3", Encoding.ASCII.GetBytes("not a zip")));
            Assert.Equal(2, Download("BAD3", Zip("not xml")));
            Assert.Equal(2, Download("BAD3", Zip(null)));
            Assert.Equal(3, Download("BAD3", Zip("<RECIPE_LIST><ITEM>1</ITEM></RECIPE_LIST>")));
        }

        [Fact]
        public void S7F5UploadsTheFolderAsTheRecipeXmlThatS7F3WritesBack()
        {
            Directory.CreateDirectory(Path.Combine(Recipes, "UP5"));
            File.WriteAllText(Path.Combine(Recipes, "UP5", "one.rcp"), "first");
            File.WriteAllText(Path.Combine(Recipes, "UP5", "two.rcp"), "second");
            Host host = cv_Adaptor.OnlineHost();

            // S7F6 is {PPID, PPBODY}, where the body is a zip in the format S7F3 accepts, so
            // downloading it under a new PPID recreates both files.
            KSecsItem reply = host.Send(7, 5, Item.A("UP5")).RootItem;
            Assert.Equal("UP5", reply.Items[0].AsString.Trim());
            Assert.Contains("two.rcp", Unzip(reply.Items[1].GetRawData()));
            Assert.Equal(0, Download("UP5B", reply.Items[1].GetRawData()));
            Assert.Equal("first", File.ReadAllText(Path.Combine(Recipes, "UP5B", "one.rcp")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(Recipes, "UP5B", "two.rcp")));

            // An unknown PPID and one that leaves Recipes both get an empty S7F6 list.
            Assert.Equal(0, host.Send(7, 5, Item.A("NONE5")).RootItem.ItemNumber);
            Assert.Equal(0, host.Send(7, 5, Item.A(@"..\bin")).RootItem.ItemNumber);
        }

        [Fact]
        public void S7F19ListsEveryRecipeInTheDatabase()
        {
            InsertRow("DIR19");
            KSecsItem reply = cv_Adaptor.OnlineHost().Send(7, 19, null).RootItem;
            // S7F20 must list every Serial_Number in the order the table returns them.
            List<string> listed = Enumerable.Range(0, reply.ItemNumber).Select(i => reply.Items[i].AsString.Trim()).ToList();
            Assert.Equal(Sql("SELECT Serial_Number FROM Serial_Numbers"), listed);
            Assert.Contains("DIR19", listed);
        }

        [Fact]
        public void S7F17DeletesTheRowsAndReportsEachDeletion()
        {
            InsertRow("DEL17A");
            InsertRow("DEL17B");
            Host host = cv_Adaptor.OnlineHost();
            EqPc eqpc = QuietEqPc();
            host.ClearPrimaries();

            // Of three PPIDs one is missing; the reply is still ACKC7 0, both rows go, and CEID 63
            // comes once for each row actually removed.
            Assert.Equal(0, host.Send(7, 17, Item.L(Item.A("DEL17A"), Item.A("NONE17"), Item.A("DEL17B"))).RootItem.AsByte);
            Assert.Empty(Sql("SELECT Serial_Number FROM Serial_Numbers WHERE Serial_Number LIKE 'DEL17%'"));
            Assert.NotNull(host.WaitEvent(63));
            Assert.NotNull(host.WaitEvent(63));
            Assert.Null(host.WaitEvent(63, 1000));
            // @QDBUP reaches the equipment PC three times, once per listed PPID including the
            // missing one, and no fourth follows.
            for (int i = 0; i < 3; i++)
                Assert.Equal("@QDBUP,", eqpc.WaitFor("@QDBUP"));
            Assert.Null(eqpc.WaitFor("@QDBUP", 500));

            // When none of the listed PPIDs exists, the reply is ACKC7 4.
            Assert.Equal(4, host.Send(7, 17, Item.L(Item.A("NONE17"))).RootItem.AsByte);
        }

        [Fact]
        public void S7F23InsertsOrUpdatesTheRecipeAndPassesItOn()
        {
            Host host = cv_Adaptor.OnlineHost();
            EqPc eqpc = QuietEqPc();
            Bus bus = cv_Adaptor.Bus();
            host.ClearPrimaries();

            // A new PPID with all twelve columns inserts a row, raises CEID 61, notifies the
            // equipment PC and publishes FORMATTED_PROCESS_PROGRAM_SEND on the bus.
            Assert.Equal(0, host.Send(7, 23, S7F23("NEW23", cv_Columns, "1")).RootItem.AsByte);
            Assert.NotNull(host.WaitEvent(61));
            Assert.Equal("@QDBUP,", eqpc.WaitFor("@QDBUP"));
            KXmlItem sent = bus.WaitFor("FORMATTED_PROCESS_PROGRAM_SEND");
            Assert.Equal("NEW23", sent.ItemsByName["PPID"].AsString);
            Assert.Equal(12, sent.ItemsByName["ProcessCommandList"].ItemNumber);
            Assert.Equal(new List<string> { "111" }, Sql("SELECT Hydrochloric_Acid_Wash_EmissionTime FROM Serial_Numbers WHERE Serial_Number = ?", "NEW23"));

            // The same PPID again counts as an update and raises CEID 62; only sWidth changes.
            Assert.Equal(0, host.Send(7, 23, S7F23("NEW23", new[] { "sWidth" }, "7")).RootItem.AsByte);
            Assert.NotNull(host.WaitEvent(62));
            Assert.Equal(new List<string> { "70" }, Sql("SELECT sWidth FROM Serial_Numbers WHERE Serial_Number = ?", "NEW23"));

            // A body with three of the twelve columns is refused with ACKC7 3, and no row is
            // stored.
            Assert.Equal(3, host.Send(7, 23, S7F23("SHORT23", cv_Columns.Take(3), "1")).RootItem.AsByte);
            Assert.Empty(Sql("SELECT Serial_Number FROM Serial_Numbers WHERE Serial_Number = ?", "SHORT23"));

            // A fifth top-level item makes the body malformed, so S7F24 never comes within 3 s and
            // the adaptor sends S9F7 instead.
            KSecsItem five = S7F23("LONG23", cv_Columns, "1");
            five.Items[4] = Item.A("extra");
            Assert.Null(host.Send(7, 23, five, 3000));
            Assert.NotNull(host.WaitPrimary(9, 7));
        }

        [Fact]
        public void S7F25AnswersPlcRecipeParametersWithDatabaseValues()
        {
            Host host = cv_Adaptor.OnlineHost();
            // The values come from the RCP002 database row: twelve commands, the first with CCODE
            // 5001 and {column, unit, type, value}.
            KSecsItem reply = host.Send(7, 25, Item.A("RCP002")).RootItem;
            Assert.Equal("RCP002", reply.Items[0].AsString.Trim());
            KSecsItem cmds = reply.Items[3];
            Assert.Equal(12, cmds.ItemNumber);
            Assert.Equal(5001u, cmds.Items[0].Items[0].AsU4);
            Assert.Equal(new[] { "sLength", "mm", "D", "600" }, Enumerable.Range(0, 4).Select(i => cmds.Items[0].Items[1].Items[i].AsString.Trim()));

            // An unknown PPID still gets a reply, with an empty command list.
            Assert.Equal(0, host.Send(7, 25, Item.A("NONE25")).RootItem.Items[3].ItemNumber);
        }
    }
}
