-- Stand-in for the ERP's own database (demo_data): only the tables, columns and function that
-- src/FormMain.cs reads and writes, in their plainest form. No rows; tests insert their own.

CREATE TABLE tulajdonos (
    nev1 text, iszam text, telepules text, utca text, telefon text, adoszam text,
    aktivalt_verzio text, elesitett integer DEFAULT 0
);

CREATE TABLE raktar_mozgas_fej (
    kod integer PRIMARY KEY,
    partner_kod integer, datum date, ido time, bizonylatszam text, c_userid integer,
    deviza_nev text DEFAULT 'HUF', deviza_arfolyam numeric DEFAULT 1,
    telj_datum date, fiz_hatarido date, fizetesmod_kod integer DEFAULT 0, atvevo_kod integer,
    bizonylat_fajta integer, kelte date,
    brutto_arbevetel_vegosszeg numeric DEFAULT 0, brutto_arbevetel_vegosszeg_huf numeric DEFAULT 0,
    netto_arbevetel_vegosszeg numeric DEFAULT 0, netto_arbevetel_vegosszeg_huf numeric DEFAULT 0,
    afa_arbevetel_vegosszeg_huf numeric DEFAULT 0, afa_arbevetel_vegosszeg numeric DEFAULT 0,
    netto_kedvezmeny numeric DEFAULT 0, netto_kedvezmeny_huf numeric DEFAULT 0,
    kerekites_huf numeric DEFAULT 0, kerekites numeric DEFAULT 0,
    megjegyzes text,
    sztornozott_bizonylat text, sztornozo_bizonylat text, sztornozott_bizonylat_kod integer, sztornozo_bizonylat_kod integer,
    forras_raktar_kod integer, projekt text, penzeszkoz_kod integer,
    forras_bizonylat text, forras_bizonylat_kod integer, forras_bizonylat_fajta integer,
    hivszam text, szallitasmod_kod integer, afa_mentes_forgalom numeric DEFAULT 0, afa_mentes_forgalom_eu numeric DEFAULT 0,
    folyamatos integer DEFAULT 0, folyamatos_idoszak1 date, folyamatos_idoszak2 date,
    nav_kuldendo integer DEFAULT 0, nav_uzenet_kod integer DEFAULT 0
);

CREATE TABLE bizonylatszoveg_fej (
    fej_kod integer REFERENCES raktar_mozgas_fej (kod),
    partner_nev text, gyujtoszamla_formatum_szallito integer DEFAULT 0, partner_orszag text, partner_iszam text,
    partner_telepules text, partner_cim text, partner_adoszam text, mozgasnem_nev text,
    fizetesmod_nev text, munkatars_nev text, partner_eng_szam text,
    partner_ostermeloi_szam text, fizetesmod_zaradek text,
    partner_postacim_nev text, partner_postacim_orszag text,
    partner_postacim_iszam text, partner_postacim_telepules text, partner_kedvezmeny_megj_tiltasa integer DEFAULT 0,
    partner_postacim_cim text, kiallito_sorok text, vevo_sorok text, egyedi_zaradek text
);

CREATE TABLE afa_kulcs (
    kod integer PRIMARY KEY,
    afakulcs numeric DEFAULT 0, mentes integer DEFAULT 0, eus_tagorszagbeli_ertekesiteshez integer DEFAULT 0,
    forditott_adozas integer DEFAULT 0, harmadik_orszagbeli_ertekesiteshez_am integer DEFAULT 0
);

CREATE TABLE raktar_mozgas (
    kod integer PRIMARY KEY,
    fej_kod integer REFERENCES raktar_mozgas_fej (kod),
    tetel_kod integer, forras_raktar_kod integer, mennyiseg numeric DEFAULT 0,
    afakulcs integer REFERENCES afa_kulcs (kod),
    netto_osszeg numeric DEFAULT 0, brutto_osszeg numeric DEFAULT 0, netto_osszeg_huf numeric DEFAULT 0, brutto_osszeg_huf numeric DEFAULT 0,
    netto_arbevetel numeric DEFAULT 0, netto_kedvezmeny numeric DEFAULT 0, netto_kedvezmeny_huf numeric DEFAULT 0,
    netto_arbevetel_huf numeric DEFAULT 0, brutto_arbevetel_huf numeric DEFAULT 0, brutto_arbevetel numeric DEFAULT 0,
    tetel_tipus integer DEFAULT 0, megjegyzes text,
    netto_egysegar numeric DEFAULT 0, brutto_egysegar numeric DEFAULT 0, brutto_egysegar_huf numeric DEFAULT 0, netto_egysegar_huf numeric DEFAULT 0,
    mennyiseg_szamlazva numeric DEFAULT 0, szallito_szama text, szallitos_tetel_kod integer, csak_fobizonylat_tetel integer DEFAULT 0,
    mee_kod integer DEFAULT 0, forras_raktar_atlagar numeric DEFAULT 0, cel_raktar_atlagar numeric DEFAULT 0,
    eredeti_szallito_telj_datum date, kapcsolt_fokonyviszam text, lista_egysegar_netto numeric DEFAULT 0,
    mennyiseg_szamlazva_bol_rendszeren_kivul numeric DEFAULT 0, szigoruszamadasu_nyomtatvany integer DEFAULT 0,
    egy_egyseg_sulya numeric DEFAULT 0, ekaer_szam text, fobizonylaton_nem_jelenik_meg integer DEFAULT 0
);

CREATE TABLE bizonylatszoveg (
    sor_kod integer REFERENCES raktar_mozgas (kod),
    nev text, sor2 text, sor3 text, sor4 text, tetel_azonosito_kod text, mee text, afa_leiras text,
    nev_teljes text, szoveges_kod text, zaradek text, csomagolasi_egyseg text
);

CREATE TABLE fizetesmod (
    kod integer PRIMARY KEY,
    bankkartya integer DEFAULT 0, keszpenzes integer DEFAULT 0, halasztott_fizetesu integer DEFAULT 0
);

CREATE TABLE mennyisegi_egyseg (
    kod integer PRIMARY KEY,
    lang_0000040e text
);

-- The line's own remark; the second argument is not used here.
CREATE FUNCTION get_egyedi_megjegyzes(integer, integer) RETURNS text
    LANGUAGE sql STABLE AS 'SELECT megjegyzes FROM raktar_mozgas WHERE kod = $1';
