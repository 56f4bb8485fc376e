/*
 * Runs FormMain's read-in handler through reflection against three PostgreSQL databases: the ERP
 * database that the rewritten ini names, a second ERP database kept empty, and a central log
 * database. The constructor resets shared state in a fixed order: culture, working directory, ini
 * copy, old XML output, truncated tables, then one owner row. Each test seeds header, line and
 * lookup rows through Sql, clicks once or more, and then checks the printed text, the flags
 * written back to the ERP database, the central log rows and invoice2.xml. Parallel runs are off
 * because every test shares these databases, files and the thread culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NpgsqlTeszt1.Tests
{
    /// <summary>
    /// Runs the "Adatok beolvasása" button's handler against the stand-in databases, which each
    /// test empties and fills with its own rows. They run in the program's home culture, whose
    /// dates print as "2018. 05. 14. 0:00:00". The ini names demo_data_teszt, and demo_data stays
    /// empty, so that nothing is read from a database that the ini does not name.
    /// </summary>
    public class ReadInTests : IDisposable
    {
        /// <summary>
        /// The owner's tax number, which also keys the central log rows. The CheckAdoszam test
        /// treats it as valid.
        /// </summary>
        const string OwnerTaxNumber = "12345676-2-41";
        /// <summary>
        /// Built once per class: Erp is the database that the rewritten ini names, Demo is the one
        /// that is only truncated, and Central holds client info and the send log.
        /// </summary>
        static readonly string Erp = PostgresHelper.GetConnectionString("pg.vendor.example", 5432, "demo_data_teszt", "demo", "<demo-password>");
        static readonly string Demo = PostgresHelper.GetConnectionString("pg.vendor.example", 5432, "demo_data", "demo", "<demo-password>");
        static readonly string Central = PostgresHelper.GetConnectionString("pg.vendor.example", 5432, "InfoCenter_Data", "InfoCenterUser", "<infocenter-password>");

        /// <summary>
        /// Field initializers run before the constructor body, so this keeps the culture as it was
        /// before the switch to hu-HU, and Dispose can restore it.
        /// </summary>
        readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        public ReadInTests()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("hu-HU");
            // The relative paths below, KerRend.ini and invoice2.xml, resolve against the test
            // output folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Copies the ini from the working directory to an absolute path, with its Database
            // entry renamed so that it names demo_data_teszt.
            File.WriteAllText(@"e:\Vendor\OnlineSzamla\NpgsqlTeszt1\NpgsqlTeszt1\bin\Debug\KerRend.ini",
                File.ReadAllText("KerRend.ini").Replace("Database=demo_data", "Database=demo_data_teszt"));
            // Removes output left by an earlier test, so that File.Exists checks only this run;
            // File.Delete does nothing when the file is absent.
            File.Delete("invoice2.xml");
            foreach (string erp in new[] { Erp, Demo })
            {
                // Both ERP databases are emptied, so any row that shows up in a result must have
                // come from this test's inserts into Erp.
                Sql(erp, "TRUNCATE tulajdonos, bizonylatszoveg, raktar_mozgas, bizonylatszoveg_fej, raktar_mozgas_fej, afa_kulcs, fizetesmod, mennyisegi_egyseg");
            }
            // Emptying the central tables makes the first click of each test report letezoNaplo =
            // 0.
            Sql(Central, "TRUNCATE kr_2007_nav_kliens_info, kr_2007_nav_szamla_kuldes");
            // The single owner row, marked with elesitett = 1; its tax number is what the central
            // rows are checked against.
            Sql(Erp, "INSERT INTO tulajdonos (nev1, adoszam, elesitett) VALUES (:p0, :p1, 1)", "Szállító Kft.", OwnerTaxNumber);
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }

        [Fact]
        public void FlagsReportableInvoicesAndLogsThemCentrallyOnlyOnce()
        {
            // Types 5, 16 and 18 with message code 0 are expected to be flagged. Kod 4 is also
            // type 5 but carries message code 3, and kod 5 is type 2, so neither is flagged.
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
            // Sorted as text by invoice number, so SZ-16 and SZ-18 come before SZ-5. Each date and
            // time comes from AddInvoice: kod 2 gives 2018-05-02 and 10:02.
            var expected = new object[] { "SZ-16 16 2018-05-02 10:02:00", "SZ-18 18 2018-05-03 10:03:00", "SZ-5 5 2018-05-01 10:01:00" };
            Assert.Equal(expected, Sql(Central, logged, OwnerTaxNumber));

            // A second run must find the existing client row, report letezoNaplo = 1, and log no
            // invoice twice.
            string second = ClickReadIn();

            Assert.Contains("kliens info OK. (letezoNaplo = 1)", second);
            var clientSeenAgain = Sql(Central, "SELECT utolso_mukodes FROM kr_2007_nav_kliens_info");
            Assert.Single(clientSeenAgain);
            // The second run must move utolso_mukodes forward rather than insert a new client row.
            Assert.True((DateTime)clientSeenAgain[0] > (DateTime)clientSeen[0]);
            Assert.Equal(expected, Sql(Central, logged, OwnerTaxNumber));
        }

        [Fact]
        public void WritesTheFirstPendingInvoiceAsNavXmlOnceItsBuyerTaxNumberIsWhole()
        {
            // The buyer's tax number is stored with one dash missing, so the first click is
            // expected to reject it.
            AddInvoice(1, "SZ-2018/1", 5, 0, "87654321-213");
            Sql(Erp, @"UPDATE raktar_mozgas_fej SET kelte = :p0, telj_datum = :p1, fiz_hatarido = :p2, folyamatos_idoszak1 = :p3, folyamatos_idoszak2 = :p4,
                       fizetesmod_kod = 7, netto_arbevetel_vegosszeg = 300, afa_arbevetel_vegosszeg = 27, afa_arbevetel_vegosszeg_huf = 27",
                new DateTime(2018, 5, 14), new DateTime(2018, 5, 15), new DateTime(2018, 5, 29), new DateTime(2018, 4, 1), new DateTime(2018, 4, 30));
            Sql(Erp, @"UPDATE bizonylatszoveg_fej SET partner_iszam = '6720', partner_telepules = 'Szeged', partner_postacim_iszam = '1111', partner_cim = 'Kárász u. 2.', kiallito_sorok = :p0",
                string.Join(Environment.NewLine, "Név:  Szállító Kft.", "Tel.: 1", "Cím:  1051 Budapest", "U: Fő utca 1."));
            // Payment method 7 is marked as cash, and the XML is expected to carry CASH.
            Sql(Erp, "INSERT INTO fizetesmod (kod, bankkartya, keszpenzes, halasztott_fizetesu) VALUES (7, 0, 1, 0)");
            Sql(Erp, "INSERT INTO mennyisegi_egyseg (kod, lang_0000040e) VALUES (2, 'db')");
            // VAT key 1 is 27%, key 2 is exempt and key 3 is reverse charge; the XML is expected
            // to map them to vatPercentage, vatOutOfScope and vatDomesticReverseCharge.
            Sql(Erp, "INSERT INTO afa_kulcs (kod, afakulcs, mentes, forditott_adozas) VALUES (1, 27, 0, 0), (2, 0, 1, 0), (3, 0, 0, 1)");
            // Stored against key order, so that the query's order decides the line numbers.
            AddLine(11, 3, 9, "", 100, 100);
            AddLine(12, 2, 3, "0808", 100, 100);
            AddLine(13, 1, 0, "0811", 100, 127);

            // With a bad buyer number the handler must print the error and write no XML at all.
            string shortTaxNumber = ClickReadIn();

            Assert.Contains("SZ-2018/1 számú szamla vevőjének adószáma hiányzik vagy hibás (87654321-213)", shortTaxNumber);
            Assert.False(File.Exists("invoice2.xml"));

            // The same digits with both dashes in place, which the second click accepts.
            Sql(Erp, "UPDATE bizonylatszoveg_fej SET partner_adoszam = '87654321-2-13'");
            string whole = ClickReadIn();

            Assert.DoesNotContain("nem értelmezhető", whole);
            Assert.Contains("invoice2.xml kész.", whole);
            XNamespace ns = "http://schemas.nav.gov.hu/OSA/1.0/data";
            var invoice = XDocument.Load("invoice2.xml").Root;
            Assert.Equal(ns + "Invoice", invoice.Name);
            Func<XElement, string, string> text = (element, name) => string.Join("|", element.Descendants(ns + name).Select(e => e.Value));
            var supplier = invoice.Descendants(ns + "supplierInfo").Single();
            Assert.Equal("12345676 2 41 Szállító Kft. 1051 Budapest Fő utca 1.", string.Join(" ", new[] { "taxpayerId", "vatCode", "countyCode", "supplierName", "postalCode", "city", "additionalAddressDetail" }.Select(n => text(supplier, n))));
            var customer = invoice.Descendants(ns + "customerInfo").Single();
            Assert.Equal("87654321 2 13 Vevő Bt. 6720 Szeged Kárász u. 2.", string.Join(" ", new[] { "taxpayerId", "vatCode", "countyCode", "customerName", "postalCode", "city", "additionalAddressDetail" }.Select(n => text(customer, n))));
            Assert.Equal("SZ-2018/1 2018-05-14 2018-05-15 2018-04-01 2018-04-30 2018-05-15 CASH 2018-05-29", string.Join(" ", new[] { "invoiceNumber", "invoiceIssueDate", "invoiceDeliveryDate", "invoiceDeliveryPeriodStart", "invoiceDeliveryPeriodEnd", "invoiceAccountingDeliveryDate", "paymentMethod", "paymentDate" }.Select(n => text(invoice, n))));
            Assert.Equal(new[] { "1 SZJ 0811 db 0.27 27 127 2018-05-10", "2 VTSZ 0808 db true 0 100 2018-05-10", "3 OTHER  db true 0 100 2018-05-10" },
                invoice.Descendants(ns + "line").Select(line => string.Join(" ", new[] { "lineNumber", "productCodeCategory", "productCodeValue", "unitOfMeasure", "lineVatRate", "lineVatAmountHUF", "lineGrossAmountNormal", "lineDeliveryDate" }.Select(n => text(line, n)))));
            Assert.Equal(new[] { "vatPercentage", "vatOutOfScope", "vatDomesticReverseCharge" }, invoice.Descendants(ns + "lineVatRate").Select(rate => rate.Elements().Single().Name.LocalName));
            // One summary entry per rate, each with net 100; only the 27% rate carries VAT, 27.
            Assert.Equal(new[] { "vatPercentage 100 27", "vatOutOfScope 100 0", "vatDomesticReverseCharge 100 0" },
                invoice.Descendants(ns + "summaryByVatRate").Select(rate => rate.Element(ns + "vatRate").Elements().Single().Name.LocalName + " " + text(rate, "vatRateNetAmount") + " " + text(rate, "vatRateVatAmount")));
            // These totals match the header columns set in the UPDATE above, 300, 27 and 27.
            Assert.Equal("300 27 27", string.Join(" ", new[] { "invoiceNetAmount", "invoiceVatAmount", "invoiceVatAmountHUF" }.Select(n => text(invoice, n))));
        }

        /// <summary>A line of invoice 1, one piece at net 100, delivered 2018-05-10, with its text row.</summary>
        static void AddLine(int kod, int vatKey, int itemType, string productCode, decimal net, decimal gross)
        {
            // Quantity 1 in unit 2 (db); net fills all four net columns and gross both gross
            // columns. Every line belongs to invoice 1 through fej_kod.
            Sql(Erp, @"INSERT INTO raktar_mozgas (kod, fej_kod, afakulcs, tetel_tipus, mennyiseg, mee_kod, netto_egysegar_huf, netto_osszeg_huf, netto_arbevetel, netto_arbevetel_huf,
                           brutto_arbevetel, brutto_arbevetel_huf, eredeti_szallito_telj_datum)
                       VALUES (:p0, 1, :p1, :p2, 1, 2, :p3, :p3, :p3, :p3, :p4, :p4, :p5)",
                kod, vatKey, itemType, net, gross, new DateTime(2018, 5, 10));
            // The text row is keyed by the line's kod and carries its product code; an empty
            // string stands for no code.
            Sql(Erp, "INSERT INTO bizonylatszoveg (sor_kod, tetel_azonosito_kod) VALUES (:p0, :p1)", kod, productCode);
        }

        /// <summary>An invoice header dated 2018-05-0kod, 10:0kod, with its text row.</summary>
        static void AddInvoice(int kod, string number, int type, int messageCode, string buyerTaxNumber)
        {
            // Kod also sets the day and the minute, so it must stay between 1 and 31, or DateTime
            // throws. Issue, delivery and payment dates all copy the same date.
            Sql(Erp, @"INSERT INTO raktar_mozgas_fej (kod, bizonylatszam, bizonylat_fajta, nav_uzenet_kod, datum, ido, kelte, telj_datum, fiz_hatarido)
                       VALUES (:p0, :p1, :p2, :p3, :p4, :p5, :p4, :p4, :p4)",
                kod, number, type, messageCode, new DateTime(2018, 5, kod), new TimeSpan(10, kod, 0));
            // Every invoice gets the same buyer, Vevő Bt., and only the tax number varies.
            Sql(Erp, "INSERT INTO bizonylatszoveg_fej (fej_kod, partner_nev, partner_adoszam) VALUES (:p0, :p1, :p2)", kod, "Vevő Bt.", buyerTaxNumber);
        }

        /// <summary>Clicks the read-in button on a new main window and returns what it printed.</summary>
        static string ClickReadIn()
        {
            // Each click uses a new form, so nothing carries over between clicks except the
            // databases and files.
            using (var form = new FormMain())
            {
                // The handler is private, so it is called through reflection with the form as
                // sender. An exception inside it arrives wrapped in TargetInvocationException.
                typeof(FormMain).GetMethod("buttonBeolvasas_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { form, EventArgs.Empty });
                // The result text box is a private field, read the same way.
                var result = (TextBox)typeof(FormMain).GetField("textBoxEredmeny", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                return result.Text;
            }
        }

        /// <summary>Runs the SQL with values bound to :p0, :p1 ...; returns its first column.</summary>
        static List<object> Sql(string connection, string sql, params object[] values)
        {
            // Collects column 0 of every row; statements that return no rows give an empty list.
            var column = new List<object>();
            using (var con = new NpgsqlConnection(connection))
            using (var command = new NpgsqlCommand(sql, con))
            {
                con.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    // AddWithValue infers each database type from the CLR value, so a DateTime,
                    // TimeSpan or decimal argument binds as the matching PostgreSQL type.
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                // ExecuteReader also serves INSERT, UPDATE and TRUNCATE; these simply yield no
                // rows.
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // NULL arrives as DBNull.Value, not as null.
                        column.Add(reader[0]);
                    }
                }
            }
            return column;
        }
    }
}
