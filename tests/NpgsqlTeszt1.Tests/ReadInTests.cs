using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NpgsqlTeszt1.Tests
{
    /// <summary>
    /// Runs the "Adatok beolvasása" button's handler against the stand-in databases, which each
    /// test empties and fills with its own rows.
    /// </summary>
    public class ReadInTests
    {
        const string OwnerTaxNumber = "12345676-2-41";
        static readonly string Erp = PostgresHelper.GetConnectionString("pg.vendor.example", 5432, "demo_data", "demo", "<demo-password>");
        static readonly string Central = PostgresHelper.GetConnectionString("pg.vendor.example", 5432, "InfoCenter_Data", "InfoCenterUser", "<infocenter-password>");

        public ReadInTests()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy("KerRend.ini", @"e:\Vendor\OnlineSzamla\NpgsqlTeszt1\NpgsqlTeszt1\bin\Debug\KerRend.ini", true);
            File.Delete("invoice2.xml");
            Sql(Erp, "TRUNCATE tulajdonos, bizonylatszoveg, raktar_mozgas, bizonylatszoveg_fej, raktar_mozgas_fej, afa_kulcs, fizetesmod, mennyisegi_egyseg");
            Sql(Central, "TRUNCATE kr_2007_nav_kliens_info, kr_2007_nav_szamla_kuldes");
            Sql(Erp, "INSERT INTO tulajdonos (nev1, adoszam, elesitett) VALUES (:p0, :p1, 1)", "Szállító Kft.", OwnerTaxNumber);
        }

        [Fact]
        public void FlagsReportableInvoicesAndLogsThemCentrallyOnlyOnce()
        {
            AddInvoice(1, "SZ-5", 5, 0, "");
            AddInvoice(2, "SZ-16", 16, 0, "");
            AddInvoice(3, "SZ-18", 18, 0, "");
            AddInvoice(4, "SZ-5-KULDVE", 5, 3, "");
            AddInvoice(5, "BE-2", 2, 0, "");

            string first = ClickReadIn();

            Assert.Contains("kliens info OK. (letezoNaplo = 0)", first);
            Assert.Equal(new object[] { 1, 2, 3 }, Sql(Erp, "SELECT kod FROM raktar_mozgas_fej WHERE nav_kuldendo = 1 ORDER BY kod"));
            var clientSeen = Sql(Central, "SELECT utolso_mukodes FROM kr_2007_nav_kliens_info WHERE adoszam = :p0", OwnerTaxNumber);
            Assert.Single(clientSeen);
            const string logged = "SELECT bizonylatszam || ' ' || bizonylat_fajta || ' ' || letrejott_datum || ' ' || letrejott_ido FROM kr_2007_nav_szamla_kuldes WHERE adoszam = :p0 ORDER BY bizonylatszam";
            var expected = new object[] { "SZ-16 16 2018-05-02 10:02:00", "SZ-18 18 2018-05-03 10:03:00", "SZ-5 5 2018-05-01 10:01:00" };
            Assert.Equal(expected, Sql(Central, logged, OwnerTaxNumber));

            string second = ClickReadIn();

            Assert.Contains("kliens info OK. (letezoNaplo = 1)", second);
            var clientSeenAgain = Sql(Central, "SELECT utolso_mukodes FROM kr_2007_nav_kliens_info");
            Assert.Single(clientSeenAgain);
            Assert.True((DateTime)clientSeenAgain[0] > (DateTime)clientSeen[0]);
            Assert.Equal(expected, Sql(Central, logged, OwnerTaxNumber));
        }

        /// <summary>An invoice header dated 2018-05-0kod, 10:0kod, with its text row.</summary>
        static void AddInvoice(int kod, string number, int type, int messageCode, string buyerTaxNumber)
        {
            Sql(Erp, @"INSERT INTO raktar_mozgas_fej (kod, bizonylatszam, bizonylat_fajta, nav_uzenet_kod, datum, ido, kelte, telj_datum, fiz_hatarido)
                       VALUES (:p0, :p1, :p2, :p3, :p4, :p5, :p4, :p4, :p4)",
                kod, number, type, messageCode, new DateTime(2018, 5, kod), new TimeSpan(10, kod, 0));
            Sql(Erp, "INSERT INTO bizonylatszoveg_fej (fej_kod, partner_nev, partner_adoszam) VALUES (:p0, :p1, :p2)", kod, "Vevő Bt.", buyerTaxNumber);
        }

        /// <summary>Clicks the read-in button on a new main window and returns what it printed.</summary>
        static string ClickReadIn()
        {
            using (var form = new FormMain())
            {
                typeof(FormMain).GetMethod("buttonBeolvasas_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { form, EventArgs.Empty });
                var result = (TextBox)typeof(FormMain).GetField("textBoxEredmeny", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                return result.Text;
            }
        }

        /// <summary>Runs the SQL with values bound to :p0, :p1 ...; returns its first column.</summary>
        static List<object> Sql(string connection, string sql, params object[] values)
        {
            var column = new List<object>();
            using (var con = new NpgsqlConnection(connection))
            using (var command = new NpgsqlCommand(sql, con))
            {
                con.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        column.Add(reader[0]);
                    }
                }
            }
            return column;
        }
    }
}
