/*
 * Reads database settings from an ini file, loads the owner record, flags invoice headers for
 * sending, logs client activity and flagged invoices to a second database, then turns the first
 * pending invoice into an Invoice object tree and writes it to invoice2.xml. The button handler
 * drives everything through AdatokBeolvasasa, which calls the steps in a fixed order. inifileRead
 * fills the connection fields and tulajdonosAdatokBetoltes fills the owner fields, so both must
 * run before any method that opens a connection or uses the owner's tax number. Each query helper
 * opens its own short-lived connection, and progress and parse errors are appended to
 * textBoxEredmeny.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Linq;
using Npgsql;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Data;
using System.IO;

namespace NpgsqlTeszt1
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Evaluated once, when the form instance is constructed. It takes the first interface that
        /// is up and is not loopback, and formats its address as uppercase hex digits with no
        /// separators. It is null when no interface qualifies, and inifileRead then falls through
        /// to its last branch.
        /// </summary>
        string firstMacAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault();
        /// <summary>
        /// Set by inifileRead from the adapter address above, then passed to IniFile.
        /// </summary>
        string iniPath;
        /// <summary>
        /// The owner fields are filled from the single tulajdonos row by tulajdonosAdatokBetoltes,
        /// and they keep their values across button clicks.
        /// </summary>
        string tulajdonos_nev1;
        string tulajdonos_iszam;
        string tulajdonos_telepules;
        string tulajdonos_utca;
        string tulajdonos_telefon;
        string tulajdonos_adoszam;
        string tulajdonos_aktivalt_verzio;
        /// <summary>
        /// The owner's tax number is split by fixed positions, so "12345678-1-42" gives "12345678",
        /// "1" and "42". This assumes separators at index 8 and 10.
        /// </summary>
        string tulajdonos_adoszam_1;
        string tulajdonos_adoszam_2;
        string tulajdonos_adoszam_3;

        /// <summary>
        /// The issuer fields are parsed from the kiallito_sorok text of the invoice being built.
        /// They are fields, not locals, so a value not found in the current text keeps the one from
        /// the previous click.
        /// </summary>
        string kiallito_nev1;
        string kiallito_iszam;
        string kiallito_telepules;
        string kiallito_utca;

        /// <summary>
        /// Connection settings for the main database, read from the DataBase section of the ini
        /// file.
        /// </summary>
        string host;
        int port;
        string database;
        string user;
        string password;
        /// <summary>
        /// Credentials for the second database used in FendalorNaplozas, read from the InfoCenter
        /// section.
        /// </summary>
        string infoCenterUser;
        string infoCenterPassword;

        /// <summary>
        /// Parsed from the elesitett column with int.Parse, so a null or non-numeric value throws
        /// while the owner is loaded.
        /// </summary>
        long tulajdonos_elesitett;

        /// <summary>
        /// Key of the invoice header being built. It is bound as :kod in the line query and in the
        /// VAT summary query.
        /// </summary>
        long szamla_kod;

        public FormMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Needs infoCenterUser, infoCenterPassword, the main connection fields and
        /// tulajdonos_adoszam already set. It refreshes the owner's activity row on the second
        /// database, then copies the identity of each flagged invoice header from the main database
        /// into kr_2007_nav_szamla_kuldes, skipping headers that already have a row there.
        /// </summary>
        public void FendalorNaplozas()
        {
            // Host, port and database name are fixed here. Only the user name and password come
            // from the ini file.
            string stringConnection = PostgresHelper.GetConnectionString("pg.vendor.example", 5432, "InfoCenter_Data", infoCenterUser, infoCenterPassword);
            using (NpgsqlConnection con = new NpgsqlConnection(stringConnection))
            {
                con.Open();

                // The count decides between insert and update. A tax number gets a row the first
                // time this runs, and after that only its utolso_mukodes timestamp is refreshed.
                NpgsqlCommand command = new NpgsqlCommand(@"SELECT count(*) 
                                   FROM kr_2007_nav_kliens_info
                                  WHERE adoszam = :adoszam", con);
                command.Parameters.AddWithValue("adoszam", tulajdonos_adoszam);

                // count(*) comes back as a PostgreSQL bigint, so it is unboxed as long; a direct
                // cast to int would throw InvalidCastException.
                long letezoNaplo = (long)command.ExecuteScalar();
                textBoxEredmeny.AppendText(string.Format("kliens info OK. (letezoNaplo = {0})", letezoNaplo) + Environment.NewLine);
                if (letezoNaplo == 0)
                {
                    // The timestamp is taken on the database server, not from the client clock.
                    NpgsqlCommand commandInsert = new NpgsqlCommand(@"INSERT INTO kr_2007_nav_kliens_info (adoszam, utolso_mukodes)
                                          VALUES (:adoszam, (SELECT current_timestamp))", con);
                    commandInsert.Parameters.AddWithValue("adoszam", tulajdonos_adoszam);
                    commandInsert.ExecuteNonQuery();
                }
                else
                {
                    NpgsqlCommand commandUpdate = new NpgsqlCommand(@"UPDATE kr_2007_nav_kliens_info SET utolso_mukodes = (SELECT current_timestamp) 
                                          WHERE adoszam = :adoszam", con);
                    commandUpdate.Parameters.AddWithValue("adoszam", tulajdonos_adoszam);
                    commandUpdate.ExecuteNonQuery();
                }

                // A second connection is needed because the reader below stays open on it while
                // the per-row commands run on con. An Npgsql connection cannot execute another
                // command while a reader on that same connection is still open.
                string stringConnection2 = PostgresHelper.GetConnectionString(host, port, database, user, password);
                using (NpgsqlConnection con2 = new NpgsqlConnection(stringConnection2))
                {
                    con2.Open();

                    // Headers are picked on nav_kuldendo = 1 alone, with no nav_uzenet_kod
                    // condition and no LIMIT, so every flagged header is visited.
                    NpgsqlCommand cmd = new NpgsqlCommand(@"SELECT rmf.datum, rmf.ido, rmf.bizonylat_fajta, rmf.bizonylatszam, nav_uzenet_kod 
                           FROM raktar_mozgas_fej rmf, bizonylatszoveg_fej bsz
                          WHERE rmf.kod = bsz.fej_kod
                            AND (nav_kuldendo = 1)", con2);
                    using (NpgsqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // A header is identified by owner tax number, document type and
                            // document number together. A row already present for that triple is
                            // left untouched.
                            NpgsqlCommand command2 = new NpgsqlCommand(@"SELECT count(*) 
                                   FROM kr_2007_nav_szamla_kuldes
                                  WHERE adoszam = :adoszam
                                    AND bizonylat_fajta = :bizonylat_fajta
                                    AND bizonylatszam = :bizonylatszam", con);
                            command2.Parameters.AddWithValue("adoszam", tulajdonos_adoszam);
                            command2.Parameters.AddWithValue("bizonylatszam", dr["bizonylatszam"].ToString());
                            // The value is read as text and parsed, so a null bizonylat_fajta
                            // becomes "" and int.Parse throws FormatException.
                            command2.Parameters.AddWithValue("bizonylat_fajta", int.Parse(dr["bizonylat_fajta"].ToString()));
                            long inserted = (long)command2.ExecuteScalar();

                            if (inserted == 0)
                            {
                                // letrejott_datum and letrejott_ido carry the header's own date
                                // and time, and the two kuldo_program_felismerte columns get the
                                // server's current date and time.
                                NpgsqlCommand commandInsert = new NpgsqlCommand(@"INSERT INTO kr_2007_nav_szamla_kuldes (adoszam, bizonylatszam, bizonylat_fajta, letrejott_datum, letrejott_ido, kuldo_program_felismerte_datum, kuldo_program_felismerte_ido)
                                          VALUES (:adoszam, :bizonylatszam, :bizonylat_fajta, :letrejott_datum, :letrejott_ido, (SELECT current_date), (SELECT current_time))", con);
                                commandInsert.Parameters.AddWithValue("adoszam", tulajdonos_adoszam);
                                commandInsert.Parameters.AddWithValue("bizonylatszam", dr["bizonylatszam"].ToString());
                                commandInsert.Parameters.AddWithValue("bizonylat_fajta", int.Parse(dr["bizonylat_fajta"].ToString()));
                                // The columns are turned into text and parsed back with the
                                // current culture. For the ido column, a time-only string parses
                                // to today's date with that time of day.
                                commandInsert.Parameters.AddWithValue("letrejott_datum", DateTime.Parse(dr["datum"].ToString()));
                                commandInsert.Parameters.AddWithValue("letrejott_ido", DateTime.Parse(dr["ido"].ToString()));
                                commandInsert.ExecuteNonQuery();
                            }
                        }
                    }

                    con.Close();
                    con2.Close();
                }
            }
        }

        /// <summary>
        /// Checks the flags of the fizetesmod row in a fixed order, and the first match wins. A row
        /// with bankkartya = 1 and keszpenzes = 1 gives CARD. If no row has this code, or no flag
        /// matches, the result is OTHER.
        /// </summary>
        private PaymentMethodType FizetesmodFajta(int fizmod_kod)
        {
            string stringConnection = PostgresHelper.GetConnectionString(host, port, database, user, password);
            using (NpgsqlConnection con = new NpgsqlConnection(stringConnection))
            {
                con.Open();

                // Takes whole rows with SELECT *, but only bankkartya, keszpenzes and
                // halasztott_fizetesu are read. Each of these must parse as an integer, or
                // int.Parse throws.
                NpgsqlCommand command = new NpgsqlCommand(@"SELECT * FROM fizetesmod WHERE kod = :kod LIMIT 1", con);
                command.Parameters.AddWithValue("kod", fizmod_kod);
                using (NpgsqlDataReader dr = command.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        // PaymentMethodType = enumeration(CARD; LOCAL_CARD; CASH; TRANSFER; SZEP_CARD; OTHER) default OTHER

                        if (int.Parse(dr["bankkartya"].ToString()) == 1) return PaymentMethodType.CARD;
                        // Reached only when bankkartya is not 1.
                        if (int.Parse(dr["keszpenzes"].ToString()) == 1) return PaymentMethodType.CASH;
                        // Reached only when neither the card flag nor the cash flag is 1, so a
                        // deferred-payment flag of 1 here gives TRANSFER. The single & evaluates
                        // both comparisons, so both columns must parse.
                        if (int.Parse(dr["keszpenzes"].ToString()) == 0 & int.Parse(dr["halasztott_fizetesu"].ToString()) == 1) return PaymentMethodType.TRANSFER;
                    }
                }
            }

            // Reached when the code has no row or when none of the three checks returned.
            return PaymentMethodType.OTHER;
        }

        /// <summary>
        /// Returns the unit name stored in the lang_0000040e column for a unit code, or "" when no
        /// row matches. It is called once per invoice line, and each call opens its own connection.
        /// </summary>
        private string MennyisegiEgyseg(int mee_kod)
        {
            string stringConnection = PostgresHelper.GetConnectionString(host, port, database, user, password);
            using (NpgsqlConnection con = new NpgsqlConnection(stringConnection))
            {
                con.Open();

                NpgsqlCommand command = new NpgsqlCommand(@"SELECT lang_0000040e as nev FROM mennyisegi_egyseg WHERE kod = :kod LIMIT 1", con);
                command.Parameters.AddWithValue("kod", mee_kod);
                using (NpgsqlDataReader dr = command.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        // Returning inside the using blocks still disposes the reader and the
                        // connection.
                        return dr["nev"].ToString() ;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Maps an item type code to a product code category: 0, 6 and 8 give SZJ; 1 to 5 and 7
        /// give VTSZ; any other value, such as 9, 11 or a negative number, gives OTHER.
        /// </summary>
        private static ProductCodeCategoryType Tetel_fajta(int tetel_tipus)
        {
            if (tetel_tipus == 0 
                || tetel_tipus == 6
                || tetel_tipus == 8)
            {
                return ProductCodeCategoryType.SZJ;
            }
            else if (tetel_tipus >= 1 && tetel_tipus <= 5
                || tetel_tipus == 7)
            {
                return ProductCodeCategoryType.VTSZ;
            }

            return ProductCodeCategoryType.OTHER; //tetel_tipus == 10 
        }

        /// <summary>
        /// Must run before any method that builds a connection string, because it sets host, port,
        /// database, user, password and the InfoCenter credentials.
        /// </summary>
        public void inifileRead()
        {
            // Two specific adapter addresses select their own ini path. Every other machine uses
            // the last path, including one where firstMacAddress is null.
            if (firstMacAddress == "3CD92B5AD45C")
            {
                iniPath = @"c:\Users\devuser\Documents\Visual Studio 2015\Projects\NpgsqlTeszt1\NpgsqlTeszt1\bin\Debug\KerRend.ini";
            }
            else if (firstMacAddress == "E839353F56C5")
            {
                iniPath = @"c:\Users\Dev User\Documents\Visual Studio 2015\Projects\NpgsqlTeszt1\NpgsqlTeszt1\bin\Debug\KerRend.ini";
            }
            else
            {
                //teszt geppek
                iniPath = @"e:\Vendor\OnlineSzamla\NpgsqlTeszt1\NpgsqlTeszt1\bin\Debug\KerRend.ini";
            }

            // Every key is read from this one ini file. A Port value that is missing or not a
            // decimal integer makes int.Parse throw, and the keys after it are not read.
            IniFile myIni = new IniFile(iniPath);

            host = myIni.ReadString("DataBase", "Host");
            port = int.Parse(myIni.ReadString("DataBase", "Port"));
            database = myIni.ReadString("DataBase", "Database");
            user = myIni.ReadString("DataBase", "User");
            password = myIni.ReadString("DataBase", "Password");
            infoCenterUser = myIni.ReadString("InfoCenter", "User");
            infoCenterPassword = myIni.ReadString("InfoCenter", "Password");
        }

        /// <summary>
        /// LIMIT 1 means the loop body runs at most once. If tulajdonos is empty, the owner fields
        /// keep their earlier values, which are null on the first click.
        /// </summary>
        public void tulajdonosAdatokBetoltes()
        {
            string stringConnection = PostgresHelper.GetConnectionString(host, port, database, user, password);
            using (NpgsqlConnection con = new NpgsqlConnection(stringConnection))
            {
                con.Open();

                NpgsqlCommand command = new NpgsqlCommand(@"SELECT nev1, iszam, telepules, utca, telefon, adoszam, aktivalt_verzio, elesitett 
                             FROM tulajdonos
                            LIMIT 1", con);
                using (NpgsqlDataReader dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        tulajdonos_nev1            = dr["nev1"].ToString();
                        tulajdonos_iszam           = dr["iszam"].ToString();
                        tulajdonos_telepules       = dr["telepules"].ToString();
                        tulajdonos_utca            = dr["utca"].ToString();
                        tulajdonos_telefon         = dr["telefon"].ToString();
                        tulajdonos_adoszam         = dr["adoszam"].ToString();
                        tulajdonos_aktivalt_verzio = dr["aktivalt_verzio"].ToString();
                        // Parsed as int and widened into the long field.
                        tulajdonos_elesitett       = int.Parse(dr["elesitett"].ToString());

                        // Requires a tax number of at least 13 characters. A shorter value throws
                        // ArgumentOutOfRangeException, and the fields after this line are not set.
                        tulajdonos_adoszam_1       = tulajdonos_adoszam.Substring(0, 8);
                        tulajdonos_adoszam_2       = tulajdonos_adoszam.Substring(9, 1);
                        tulajdonos_adoszam_3       = tulajdonos_adoszam.Substring(11, 2);
                    }
                }

                con.Close();
            }
        }

        /// <summary>
        /// Sets nav_kuldendo to 1 on headers of document type 5, 18 or 16 that have nav_uzenet_kod
        /// = 0. A header with nav_kuldendo = 0 is flagged whatever its VAT total. A header with
        /// another value, for example 2, is flagged only when afa_arbevetel_vegosszeg_huf exceeds
        /// 10000.
        /// </summary>
        public void kuldendoSzamlakJelolese()
        {
            string stringConnection = PostgresHelper.GetConnectionString(host, port, database, user, password);
            using (NpgsqlConnection con = new NpgsqlConnection(stringConnection))
            {
                con.Open();

                NpgsqlCommand command = new NpgsqlCommand(@"UPDATE raktar_mozgas_fej SET nav_kuldendo = 1 
                                 WHERE ((bizonylat_fajta = 5) OR (bizonylat_fajta = 18) OR (bizonylat_fajta = 16)) 
                                   AND ((afa_arbevetel_vegosszeg_huf > 10000) OR (nav_kuldendo = 0)) 
                                   AND (nav_uzenet_kod = 0)", con);
                command.ExecuteNonQuery();

                con.Close();
            }
        }

        /// <summary>
        /// Counts headers that are flagged for sending and have nav_uzenet_kod = 0, which is the
        /// same condition the invoice builder selects on.
        /// </summary>
        private int kuldendoSzamlakSzama()
        {
            string stringConnection = PostgresHelper.GetConnectionString(host, port, database, user, password);
            using (NpgsqlConnection con = new NpgsqlConnection(stringConnection))
            {
                con.Open();

                NpgsqlCommand command = new NpgsqlCommand(@"SELECT count(*) FROM raktar_mozgas_fej 
                                          WHERE (nav_kuldendo = 1) 
                                            AND (nav_uzenet_kod = 0)", con);
                // The bigint count is turned into text and parsed instead of unboxed, so it does
                // not need to be read as long.
                int szamla_db = int.Parse(command.ExecuteScalar().ToString());

                con.Close();

                return szamla_db;
            }
        }

        /// <summary>
        /// Validates a tax number after removing whitespace and hyphens. It returns 0 when valid,
        /// -1 for a length other than 11, -2 when the text is not a number, -3 when the ninth digit
        /// is not 1, 2 or 3, -4 for the county code, and -5 for a check digit mismatch. For
        /// example, "12345676-1-42" returns 0.
        /// </summary>
        public int CheckAdoszam(string cAdo)
        {
            int[] Szorzok = new int[] { 9, 7, 3, 1 };
            cAdo = Regex.Replace(cAdo, @"\s|-", "");
            if (cAdo.Length != 11) return -1;
            long AdoSzam;
            if (!long.TryParse(cAdo, out AdoSzam)) return -2;
            if (cAdo[8] != '1' && cAdo[8] != '2' && cAdo[8] != '3') return -3;
            int MegyeKod = int.Parse(cAdo.Substring(9, 2));
            // Accepted county codes are 02 to 20, 22 to 44 and 51. Any other two-digit value returns
            // -4.
            if ((MegyeKod <= 1 || MegyeKod >= 21) && (MegyeKod <= 21 || MegyeKod >= 45) && MegyeKod != 51) return -4;
            // The variable is reused as the checksum accumulator once the county code has been
            // checked.
            MegyeKod = 0;
            // Only the first seven digits are weighted, with the weights 9, 7, 3, 1 repeating
            // through i % 4. For 1234567 the sum is 9+14+9+4+45+42+21 = 144.
            for (int i = 0; i < 7; i++)
            {
                MegyeKod += int.Parse(cAdo[i].ToString()) * Szorzok[i % 4];
            }
            // The eighth digit must equal (10 - sum % 10) % 10. For a sum of 144 that is 6, and
            // the outer % 10 turns a sum ending in 0 into 0 rather than 10.
            if (int.Parse(cAdo[7].ToString()) != (10 - (MegyeKod % 10)) % 10) return -5;
            return 0;
        }

        /// <summary>
        /// Order matters. Settings come first, then the owner, because both supply connection and
        /// tax data. Headers are flagged before logging, so newly flagged headers are copied too.
        /// The invoice is built only when the pending count is above zero, and a single header is
        /// processed per call.
        /// </summary>
        void AdatokBeolvasasa()
        {
            inifileRead();
            tulajdonosAdatokBetoltes();

            kuldendoSzamlakJelolese();
            FendalorNaplozas();

            if (kuldendoSzamlakSzama() > 0)
            {
                string stringConnection = PostgresHelper.GetConnectionString(host, port, database, user, password);
                using (NpgsqlConnection con = new NpgsqlConnection(stringConnection))
                {
                    con.Open();

                    // Joins each header with its bizonylatszoveg_fej text row. LIMIT 1 without
                    // ORDER BY leaves it to the server which pending header is returned.
                    NpgsqlCommand command = new NpgsqlCommand(@"SELECT rmf.kod, rmf.partner_kod, rmf.datum, rmf.ido, rmf.bizonylatszam, rmf.c_userid, rmf.deviza_nev, 
                                rmf.deviza_arfolyam, rmf.telj_datum, rmf.fiz_hatarido, rmf.fizetesmod_kod, rmf.atvevo_kod,
                                rmf.bizonylat_fajta, rmf.kelte, 
                                rmf.brutto_arbevetel_vegosszeg, rmf.brutto_arbevetel_vegosszeg_huf, 
                                rmf.netto_arbevetel_vegosszeg, rmf.netto_arbevetel_vegosszeg_huf, 
                                rmf.afa_arbevetel_vegosszeg_huf, rmf.afa_arbevetel_vegosszeg,
                                rmf.netto_kedvezmeny, rmf.netto_kedvezmeny_huf, rmf.kerekites_huf, rmf.kerekites,
                                rmf.megjegyzes,
                                rmf.sztornozott_bizonylat, rmf.sztornozo_bizonylat, rmf.sztornozott_bizonylat_kod, rmf.sztornozo_bizonylat_kod,
                                rmf.forras_raktar_kod, rmf.projekt, rmf.penzeszkoz_kod, 
                                rmf.forras_bizonylat, rmf.forras_bizonylat_kod, rmf.forras_bizonylat_fajta,
                                rmf.hivszam, rmf.szallitasmod_kod, rmf.afa_mentes_forgalom, rmf.afa_mentes_forgalom_eu,
                                rmf.folyamatos, rmf.folyamatos_idoszak1, rmf.folyamatos_idoszak2, rmf.nav_kuldendo, rmf.nav_uzenet_kod,
                                bsz.partner_nev as nev, bsz.gyujtoszamla_formatum_szallito, bsz.partner_orszag as orszag, bsz.partner_iszam as iszam,
                                bsz.partner_telepules as telepules, bsz.partner_cim as cim, bsz.partner_adoszam as adoszam, bsz.mozgasnem_nev as mozgasnem,
                                bsz.fizetesmod_nev as fizetesmod_szla, bsz.munkatars_nev as atvevo, bsz.partner_eng_szam as eng_szam,
                                bsz.partner_ostermeloi_szam as ostermeloi_szam, bsz.fizetesmod_zaradek as fizetesmod_zaradek,
                                bsz.partner_postacim_nev as postacim_nev, bsz.partner_postacim_orszag as postacim_orszag,
                                bsz.partner_postacim_iszam as postacim_iszam, bsz.partner_postacim_telepules as postacim_telepules, bsz.partner_kedvezmeny_megj_tiltasa,
                                bsz.partner_postacim_cim as postacim_cim, bsz.kiallito_sorok, bsz.vevo_sorok, bsz.egyedi_zaradek 
                           FROM raktar_mozgas_fej rmf, bizonylatszoveg_fej bsz
                          WHERE rmf.kod = bsz.fej_kod
                            AND (nav_kuldendo = 1) 
                            AND (nav_uzenet_kod = 0) LIMIT 1", con);
                    using (NpgsqlDataReader dr = command.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            // Parsed as int and stored in the long field, then used as the key of
                            // the line query and the summary query.
                            szamla_kod = int.Parse(dr["kod"].ToString());

                            // A customer tax number of 13 or more characters is split at the same
                            // positions as the owner's. Otherwise the three parts stay empty, and
                            // the invoice is not built further down.
                            int vevoAdoszam_hossz = dr["adoszam"].ToString().Length;
                            string vevoAdoszam_1 = vevoAdoszam_hossz >= 13 ? dr["adoszam"].ToString().Substring(0, 8) : "";
                            string vevoAdoszam_2 = vevoAdoszam_hossz >= 13 ? dr["adoszam"].ToString().Substring(9, 1) : "";
                            string vevoAdoszam_3 = vevoAdoszam_hossz >= 13 ? dr["adoszam"].ToString().Substring(11, 2) : "";

                            // The dates below are parsed from the text form of the columns using
                            // the current culture's "G" pattern. A failed parse leaves
                            // DateTime.MinValue and only writes a message, so the invoice is still
                            // built with that value.
                            DateTime invoiceIssueDate;
                            DateTime invoiceDeliveryDate;
                            // MinValue remains here when the delivery is not continuous.
                            DateTime invoiceDeliveryPeriodStart = DateTime.MinValue;
                            DateTime invoiceDeliveryPeriodEnd = DateTime.MinValue;
                            DateTime paymentDate;
                            bool folyamatosTeljesites;

                            //dátumok
                            if (!DateTime.TryParseExact(dr["kelte"].ToString(), "G", null,
                                System.Globalization.DateTimeStyles.None, out invoiceIssueDate))
                                textBoxEredmeny.AppendText(string
                                    .Format("{0} számú számla kelte nem értelmezhető dátumként", dr["bizonylatszam"].ToString())+Environment.NewLine);
                            if (!DateTime.TryParseExact(dr["telj_datum"].ToString(), "G", null,
                                System.Globalization.DateTimeStyles.None, out invoiceDeliveryDate))
                                textBoxEredmeny.AppendText(string
                                    .Format("{0} számú számla teljesítés dátuma nem értelmezhető dátumként", dr["bizonylatszam"].ToString()) + Environment.NewLine);
                            if (!DateTime.TryParseExact(dr["fiz_hatarido"].ToString(), "G", null,
                                System.Globalization.DateTimeStyles.None, out paymentDate))
                                textBoxEredmeny.AppendText(string
                                    .Format("{0} számú számla fizetési határideje nem értelmezhető dátumként", dr["bizonylatszam"].ToString()) + Environment.NewLine);

                            // A null column turns into "" through ToString, so the period is used
                            // only when both bounds have text. The single & evaluates both sides.
                            folyamatosTeljesites = dr["folyamatos_idoszak1"].ToString() != ""
                                                             & dr["folyamatos_idoszak2"].ToString() != "";
                            if (folyamatosTeljesites)
                            {
                                if (!DateTime.TryParseExact(dr["folyamatos_idoszak1"].ToString(), "G", null,
                                      System.Globalization.DateTimeStyles.None, out invoiceDeliveryPeriodStart))
                                    textBoxEredmeny.AppendText(string
                                        .Format("{0} számú számla folyamatos_idoszak1 nem értelmezhető dátumként", dr["bizonylatszam"].ToString()) + Environment.NewLine);

                                if (!DateTime.TryParseExact(dr["folyamatos_idoszak2"].ToString(), "G", null,
                                      System.Globalization.DateTimeStyles.None, out invoiceDeliveryPeriodEnd))
                                    textBoxEredmeny.AppendText(string
                                        .Format("{0} számú számla folyamatos_idoszak2 nem értelmezhető dátumként", dr["bizonylatszam"].ToString()) + Environment.NewLine);
                            }

                            // A missing or short customer tax number only writes this message, and
                            // no XML is produced for this click.
                            if (vevoAdoszam_hossz < 13)
                            {
                                textBoxEredmeny.AppendText(string
                                        .Format("{0} számú szamla vevőjének adószáma hiányzik vagy hibás ({1})", dr["bizonylatszam"].ToString(), dr["adoszam"].ToString()) + Environment.NewLine);
                            }
                            else
                            {
                                { 
                                    //kiállító sorok
                                    int kiallito_sor_nr = 0;
                                    foreach (string kiallito_sor in dr["kiallito_sorok"].ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        kiallito_sor_nr++;
                                        if (kiallito_sor_nr == 1) kiallito_nev1 = kiallito_sor.Substring(6);
                                        if (kiallito_sor_nr == 3) { kiallito_iszam = kiallito_sor.Substring(6,4); kiallito_telepules = kiallito_sor.Substring(6+5); }
                                        if (kiallito_sor_nr == 4) kiallito_utca = kiallito_sor.Substring(3);
                                    }

                                    // invoice2 is the root handed to the serializer, and myInvoice
                                    // becomes its Item once the lines and summary are attached.
                                    var invoice2 = new Invoice();
                                    // The supplier data comes from the owner fields and the parsed
                                    // issuer lines, and the customer data comes from the joined
                                    // text row. Country HU, category NORMAL and PAPER appearance
                                    // are fixed here. FizetesmodFajta opens its own connection, so
                                    // it can run while the header reader is still open.
                                    var myInvoice = new InvoiceExchangeType()
                                    {
                                        invoiceHead = new InvoiceHeadType()
                                        {
                                            supplierInfo = new SupplierInfoType()
                                            {
                                                supplierTaxNumber = new TaxNumberType()
                                                {
                                                    taxpayerId = tulajdonos_adoszam_1,
                                                    vatCode = tulajdonos_adoszam_2,
                                                    countyCode = tulajdonos_adoszam_3
                                                },
                                                communityVatNumber = tulajdonos_adoszam_1,
                                                supplierName = kiallito_nev1,
                                                supplierAddress = new AddressType()
                                                {
                                                    Item = new SimpleAddressType()
                                                    {
                                                        countryCode = "HU",
                                                        postalCode = kiallito_iszam,
                                                        city = kiallito_telepules,
                                                        additionalAddressDetail = kiallito_utca
                                                    },
                                                },
                                                individualExemption = tulajdonos_adoszam_2 == "1" //kistermelőor esetén true
                                            },
                                            customerInfo = new CustomerInfoType()
                                            {
                                                customerTaxNumber = new TaxNumberType()
                                                {
                                                    taxpayerId = vevoAdoszam_1,
                                                    vatCode = vevoAdoszam_2,
                                                    countyCode = vevoAdoszam_3
                                                },
                                                communityVatNumber = vevoAdoszam_1,
                                                thirdStateTaxId = "",
                                                customerName = dr["nev"].ToString(),
                                                customerAddress = new AddressType()
                                                {
                                                    Item = new SimpleAddressType()
                                                    {
                                                        city = dr["telepules"].ToString(),
                                                        postalCode = dr["iszam"].ToString(),
                                                        additionalAddressDetail = dr["cim"].ToString()
                                                    },
                                                },
                                                customerBankAccountNumber = ""
                                            },
                                            invoiceData = new InvoiceDataType()
                                            {
                                                invoiceNumber = dr["bizonylatszam"].ToString(),
                                                invoiceCategory = InvoiceCategoryType.NORMAL,
                                                invoiceIssueDate = invoiceIssueDate,
                                                invoiceDeliveryDate = invoiceDeliveryDate,
                                                invoiceDeliveryPeriodStart = invoiceDeliveryPeriodStart,
                                                invoiceDeliveryPeriodEnd = invoiceDeliveryPeriodEnd,
                                                invoiceAccountingDeliveryDate = invoiceDeliveryDate,
                                                currencyCode = dr["deviza_nev"].ToString(),
                                                exchangeRate = decimal.Parse(dr["deviza_arfolyam"].ToString()),
                                                selfBillingIndicator = false,
                                                paymentMethod = FizetesmodFajta(int.Parse(dr["fizetesmod_kod"].ToString())),
                                                paymentDate = paymentDate,
                                                cashAccountingIndicator = false,
                                                invoiceAppearance = InvoiceAppearanceType.PAPER,
                                            },
                                        }
                                    };

                                    // invoice sorok
                                    using (NpgsqlConnection con2 = new NpgsqlConnection(stringConnection))
                                    {
                                        // A separate connection is used because the header reader
                                        // still holds con open.
                                        con2.Open();

                                        // Lines hidden from the main document
                                        // (fobizonylaton_nem_jelenik_meg other than 0) are
                                        // excluded. The order is VAT rate key, then original
                                        // delivery date, then positive amounts before negative
                                        // ones, then row key, and lineNumber follows that order.
                                        // afa_arbevetel is computed in SQL as gross minus net.
                                        NpgsqlCommand command2 = new NpgsqlCommand(@"SELECT rm.kod, rm.tetel_kod, rm.forras_raktar_kod, rm.mennyiseg, 
                                rm.afakulcs, rm.netto_osszeg, rm.brutto_osszeg, rm.netto_osszeg_huf, rm.brutto_osszeg_huf, rm.netto_arbevetel, rm.netto_kedvezmeny,
                                rm.netto_kedvezmeny_huf, rm.netto_arbevetel_huf, rm.brutto_arbevetel_huf, rm.brutto_arbevetel, rm.tetel_tipus, rm.megjegyzes,
                                rm.netto_egysegar, rm.brutto_egysegar, rm.brutto_egysegar_huf, rm.netto_egysegar_huf, rm.fej_kod, rm.mennyiseg_szamlazva,
                                rm.szallito_szama, rm.szallitos_tetel_kod, rm.csak_fobizonylat_tetel, rm.mee_kod, rm.forras_raktar_atlagar, rm.cel_raktar_atlagar,
                                rm.eredeti_szallito_telj_datum, rm.kapcsolt_fokonyviszam, rm.lista_egysegar_netto, rm.mennyiseg_szamlazva_bol_rendszeren_kivul,
                                rm.szigoruszamadasu_nyomtatvany, rm.egy_egyseg_sulya, rm.brutto_arbevetel_huf - rm.netto_arbevetel_huf as afa_arbevetel_huf,
                                rm.brutto_arbevetel - rm.netto_arbevetel as afa_arbevetel, afa_kulcs.forditott_adozas, rm.ekaer_szam,
                                bsz.nev, bsz.sor2, bsz.sor3, bsz.sor4, bsz.tetel_azonosito_kod, bsz.mee, bsz.afa_leiras, bsz.nev_teljes, bsz.szoveges_kod, bsz.zaradek, bsz.csomagolasi_egyseg,
                                afa_kulcs.afakulcs as AFA_szazalek, afa_kulcs.mentes as AFA_mentes, sign(rm.netto_arbevetel) as elojel, get_egyedi_megjegyzes(rm.kod, 0)||'' as egyed_info
                                    FROM raktar_mozgas rm, bizonylatszoveg bsz, afa_kulcs
                                    WHERE rm.kod = bsz.sor_kod
                                      AND rm.afakulcs = afa_kulcs.kod
                                      AND rm.fej_kod = :kod and fobizonylaton_nem_jelenik_meg = 0
                                    ORDER BY rm.afakulcs asc, rm.eredeti_szallito_telj_datum asc, sign(rm.netto_arbevetel) desc, rm.kod asc", con2);
                                        command2.Parameters.AddWithValue("kod", szamla_kod);

                                        // Line numbers start at 1 and count the rows in the order
                                        // returned.
                                        int sor_nr = 0;
                                        List<LineType> listInvoiceLines = new List<LineType>();
                                        using (NpgsqlDataReader dr2 = command2.ExecuteReader())
                                        {
                                            while (dr2.Read())
                                            {
                                                sor_nr++;

                                                VatRateType vatRate = new VatRateType();

                                                // Reverse charge is checked first, then exemption,
                                                // then a plain percentage. The columns are unboxed
                                                // directly, so they must come back as 32-bit
                                                // integers.
                                                if ((int)dr2["forditott_adozas"] == 1) 
                                                {
                                                    vatRate.ItemElementName = ItemChoiceType.vatDomesticReverseCharge;
                                                    vatRate.Item = true;
                                                }
                                                else
                                                {
                                                    if ((int)dr2["afa_mentes"] == 1)
                                                    {
                                                        vatRate.ItemElementName = ItemChoiceType.vatOutOfScope;
                                                        vatRate.Item = true;
                                                    }
                                                    else
                                                    {
                                                        vatRate.ItemElementName = ItemChoiceType.vatPercentage;
                                                        // The percentage is stored as a fraction, so an
                                                        // afa_szazalek of 27 becomes 0.27.
                                                        vatRate.Item = decimal.Parse(dr2["afa_szazalek"].ToString()) / 100;
                                                    }
                                                }

                                                DateTime lineDeliveryDate;

                                                // The return value is ignored, so an unparsable or
                                                // empty date leaves lineDeliveryDate at MinValue.
                                                DateTime.TryParseExact(dr2["eredeti_szallito_telj_datum"].ToString(), "G", null,
                                                System.Globalization.DateTimeStyles.None, out lineDeliveryDate);

                                                //invoice tételek
                                                listInvoiceLines.Add(
                                                    new LineType ()
                                                    {
                                                        lineNumber = sor_nr.ToString(),
                                                        advanceIndicator = int.Parse(dr2["tetel_tipus"].ToString()) == 10,
                                                        productCodes = new ProductCodeType[]
                                                        {
                                                            new ProductCodeType()
                                                            {
                                                                // Type 10 sets advanceIndicator and type 11 sets
                                                                // depositIndicator, and Tetel_fajta maps both to
                                                                // OTHER.
                                                                productCodeCategory =  Tetel_fajta(int.Parse(dr2["tetel_tipus"].ToString())),    //tétel típusa - SZJ, vagy VTSZ
                                                                productCodeValue = dr2["Tetel_azonosito_kod"].ToString()                            //SZJ vagy VTSZ kód
                                                            }
                                                        },
                                                        lineDescription = "",
                                                        quantity = decimal.Parse(dr2["mennyiseg"].ToString()),
                                                        unitOfMeasure = MennyisegiEgyseg(int.Parse(dr2["mee_kod"].ToString())),    // unitOfMeasureType = enumeration(PIECE; KILOGRAM; TON; KWH; DAY; HOUR; MINUTE; MONTH; LITER; KILOWATT_HOUR; CUBIC_METRE; NEWTON_METRE; LINEAR_METER; KILOMETER; CARTON; PACK; OWN_UNIT_OF_MEASURE)
                                                        unitPrice = decimal.Parse(dr2["netto_egysegar_huf"].ToString()),
                                                        Item = new LineAmountsNormalType()
                                                        {
                                                            lineNetAmount = decimal.Parse(dr2["netto_osszeg_huf"].ToString()),
                                                            lineVatRate = vatRate,
                                                            lineVatAmount = decimal.Parse(dr2["afa_arbevetel"].ToString()),
                                                            lineVatAmountHUF = decimal.Parse(dr2["afa_arbevetel_huf"].ToString()),
                                                            lineGrossAmount = decimal.Parse(dr2["brutto_arbevetel"].ToString()),
                                                        },
                                                        intermediatedService = false,
                                                        aggregateInvoiceLineData = new AggregateInvoiceLineDataType()
                                                        {
                                                            lineExchangeRate = decimal.Parse(dr["deviza_arfolyam"].ToString()),
                                                            lineDeliveryDate = lineDeliveryDate
                                                        },
                                                        depositIndicator = int.Parse(dr2["tetel_tipus"].ToString()) == 11,
                                                        marginSchemeIndicator = MarginSchemeType.TRAVEL_AGENCY,
                                                        ekaerIds = new string[] { dr2["ekaer_szam"].ToString() },
                                                        obligatedForProductFee = false,
                                                        GPCExcise = decimal.Parse(dr2["netto_osszeg_huf"].ToString())
                                                    }
                                                );
                                            }

                                        }

                                        // With no matching lines, invoiceLines is left unset and
                                        // is not written as an empty array.
                                        if (listInvoiceLines.Count > 0)
                                        {
                                            myInvoice.invoiceLines = listInvoiceLines.ToArray();
                                        }
                                    }

                                    // The summary holds exactly one SummaryNormalType element, and
                                    // it is filled in below.
                                    myInvoice.invoiceSummary = new SummaryType();
                                    myInvoice.invoiceSummary.Items = new SummaryNormalType[]
                                    {
                                        new SummaryNormalType()
                                    };

                                    // The cast yields the element that was just created, so the
                                    // values set through invoiceSummary land in myInvoice.
                                    var invoiceSummary = myInvoice.invoiceSummary.Items[0] as SummaryNormalType;

                                    // invoice summaryByVatRate
                                    using (NpgsqlConnection con3 = new NpgsqlConnection(stringConnection))
                                    {
                                        con3.Open();

                                        // One row per VAT rate key, with the line amounts summed.
                                        // The afa_kulcs flags are the same for every line in a
                                        // group, so MAX just picks that single value. The VAT
                                        // amount is computed as the summed gross minus the summed
                                        // net.
                                        NpgsqlCommand command3 = new NpgsqlCommand(@"SELECT rm.afakulcs, MAX(bsz.afa_leiras) as afa_leiras, MAX(afa_kulcs.afakulcs) as afa_szazalek, MAX(afa_kulcs.mentes) as afa_mentes,
                                         MAX(afa_kulcs.eus_tagorszagbeli_ertekesiteshez) as eus_tagorszagbeli_ertekesiteshez,
                                         MAX(afa_kulcs.forditott_adozas) as forditott_adozas, MAX(afa_kulcs.harmadik_orszagbeli_ertekesiteshez_am) as harmadik_orszagbeli_ertekesiteshez_am,
                                         SUM(rm.netto_arbevetel) as netto_arbevetel, SUM(rm.netto_arbevetel_huf) as netto_arbevetel_huf,
                                         SUM(rm.brutto_arbevetel_huf) as brutto_arbevetel_huf, SUM(rm.brutto_arbevetel) as brutto_arbevetel,
                                         SUM(rm.brutto_arbevetel) - SUM(rm.netto_arbevetel) as afa_arbevetel,   
                                         SUM(rm.brutto_arbevetel_huf) - SUM(rm.netto_arbevetel_huf) as afa_arbevetel_huf   
                                    FROM raktar_mozgas rm, bizonylatszoveg bsz, afa_kulcs
                                    WHERE rm.kod = bsz.sor_kod
                                      AND rm.afakulcs = afa_kulcs.kod
                                      AND rm.fej_kod = :kod and fobizonylaton_nem_jelenik_meg = 0
                                    GROUP BY rm.afakulcs
                                    ORDER BY rm.afakulcs", con3);
                                        command3.Parameters.AddWithValue("kod", szamla_kod);

                                        List<SummaryByVatRateType> listSummaryByVatRate = new List<SummaryByVatRateType>();
                                        using (NpgsqlDataReader dr3 = command3.ExecuteReader())
                                        {
                                            while (dr3.Read())
                                            {
                                                // The same precedence as for the lines applies.
                                                // Reverse charge and exempt groups report a zero VAT
                                                // amount, and percentage groups report the summed
                                                // HUF VAT.
                                                if ((int)dr3["forditott_adozas"] == 1)
                                                {
                                                    listSummaryByVatRate.Add(new SummaryByVatRateType
                                                    {
                                                        vatRate = new VatRateType()
                                                        {
                                                            ItemElementName = ItemChoiceType.vatDomesticReverseCharge,
                                                            Item = true
                                                        },
                                                        vatRateNetAmount = decimal.Parse(dr3["netto_arbevetel_huf"].ToString()),
                                                        vatRateVatAmount = decimal.Zero
                                                    });
                                                } else
                                                {
                                                    if ((int)dr3["afa_mentes"] == 1)
                                                    {
                                                        listSummaryByVatRate.Add(new SummaryByVatRateType
                                                        {
                                                            vatRate = new VatRateType()
                                                            {
                                                                ItemElementName = ItemChoiceType.vatOutOfScope,
                                                                Item = true
                                                            },
                                                            vatRateNetAmount = decimal.Parse(dr3["netto_arbevetel_huf"].ToString()),
                                                            vatRateVatAmount = decimal.Zero
                                                        });
                                                    }
                                                    else
                                                    {
                                                        listSummaryByVatRate.Add(new SummaryByVatRateType
                                                        {
                                                            vatRate = new VatRateType()
                                                            {
                                                                ItemElementName = ItemChoiceType.vatPercentage,
                                                                Item = decimal.Parse(dr3["afa_szazalek"].ToString()) / 100
                                                            },
                                                            vatRateNetAmount = decimal.Parse(dr3["netto_arbevetel_huf"].ToString()),
                                                            vatRateVatAmount = decimal.Parse(dr3["afa_arbevetel_huf"].ToString())
                                                        });
                                                    }

                                                }
                                            }
                                        }

                                        // The list is copied element by element into an array of
                                        // the same length, in ascending VAT rate key order.
                                        invoiceSummary.summaryByVatRate = new SummaryByVatRateType[listSummaryByVatRate.Count];
                                        for (int j = 0; j < listSummaryByVatRate.Count; j++)
                                        {
                                            invoiceSummary.summaryByVatRate[j] = listSummaryByVatRate[j];
                                        }

                                        // The totals come from the header row's stored sums, not
                                        // from the line rows summed above. Net and VAT are in the
                                        // invoice currency, and the VAT also in HUF.
                                        invoiceSummary.invoiceNetAmount = decimal.Parse(dr["netto_arbevetel_vegosszeg"].ToString());
                                        invoiceSummary.invoiceVatAmount = decimal.Parse(dr["afa_arbevetel_vegosszeg"].ToString());
                                        invoiceSummary.invoiceVatAmountHUF = decimal.Parse(dr["afa_arbevetel_vegosszeg_huf"].ToString());

                                        con3.Close();
                                    }

                                    invoice2.Item = myInvoice;

                                    // The file is written relative to the process's current
                                    // directory. FileMode.Create overwrites the file from the
                                    // previous run.
                                    XmlSerializer serializer = new XmlSerializer(typeof(Invoice));
                                    using (FileStream fs = new FileStream("invoice2.xml", FileMode.Create))
                                    {
                                        serializer.Serialize(fs, invoice2);
                                    }
                                    textBoxEredmeny.AppendText("invoice2.xml kész." + Environment.NewLine);
                                }
                            }
                        }
                    }

                    con.Close();
                }
            }
        }

        /// <summary>
        /// Runs the whole sequence synchronously on the UI thread, so the form does not respond to
        /// input until every query has finished.
        /// </summary>
        private void buttonBeolvasas_Click(object sender, EventArgs e)
        {
            AdatokBeolvasasa();
        }
    }
}
