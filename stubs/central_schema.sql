-- Stand-in for the vendor's central database (InfoCenter_Data): only the two log tables that
-- FormMain.FendalorNaplozas reads and writes. No rows.

CREATE TABLE kr_2007_nav_kliens_info (
    adoszam text,
    utolso_mukodes timestamp
);

CREATE TABLE kr_2007_nav_szamla_kuldes (
    adoszam text,
    bizonylatszam text,
    bizonylat_fajta integer,
    letrejott_datum date,
    letrejott_ido time,
    kuldo_program_felismerte_datum date,
    kuldo_program_felismerte_ido time
);
