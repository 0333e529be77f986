-- Stand-in for the Oracle schema SETDOM, written for PostgreSQL: the tables that the code queries and
-- one function for each stored procedure that the jobs call (stubs/Oracle.ManagedDataAccess calls
-- SETDOM.Name as setdom.name). Table names come from TabulkaGetNazev; unquoted names in the code's SQL
-- fold to lower case, so the functions fold them the same way. Values go in as parameters.
SET client_min_messages = warning;
DROP SCHEMA IF EXISTS setdom CASCADE;
CREATE SCHEMA setdom;

CREATE TABLE setdom.uloha (
    uloha_id integer PRIMARY KEY,
    zkratka_ulohy varchar(20) NOT NULL UNIQUE,
    prefix_ulohy varchar(20) NOT NULL
);

CREATE TABLE setdom.uloha_obdobi (
    id_uloha integer NOT NULL REFERENCES setdom.uloha (uloha_id),
    obdobi varchar(10) NOT NULL,
    periodicita varchar(1) NOT NULL
);

CREATE TABLE setdom.ciselnik_vysledku (
    id smallint PRIMARY KEY,
    vstupdodotazniku smallint NOT NULL
);

-- 'SETDOM.Name' or 'Name' to the lower-case table name
CREATE FUNCTION setdom.tabulka(nazev text) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT lower(regexp_replace(nazev, '^setdom\.', '', 'i')) $$;

CREATE FUNCTION setdom.pagina_vytvorit(nazevtabulky text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('CREATE TABLE IF NOT EXISTS setdom.%I (pk varchar(20) PRIMARY KEY, cisbytu smallint,
        cisobec integer, id_vyslsetr smallint, id_vyslsetr_pred smallint, modul text, nazobec text,
        obdzar smallint, osobnicislo integer, pocclendom text, pocdom smallint, posnav timestamp,
        poznamka text, refrok smallint, refobd smallint, so smallint, tazsoubor text, vlna smallint,
        vyslhd1 smallint, vyslhd2 smallint)', setdom.tabulka(nazevtabulky));
END $$;

CREATE FUNCTION setdom.kontakty_vytvorit(nazevtabulky text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('CREATE TABLE IF NOT EXISTS setdom.%I (pk double precision, porkont smallint,
        datumodskutecne timestamp, datumdoskutecne timestamp, datumodsystemove timestamp,
        datumdosystemove timestamp, datumdalsischuzka timestamp, id_vyslsetr smallint, id_akce smallint,
        osobnicislo integer, poznamka text, dalkove smallint, zobrazit smallint)', setdom.tabulka(nazevtabulky));
END $$;

CREATE FUNCTION setdom.audittrail_vytvorit(nazevtabulky text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('CREATE TABLE IF NOT EXISTS setdom.%I (radek numeric, soubor text, pk numeric,
        porkont numeric, datum_cas timestamp, rozdilcasu interval, akce text, id_form numeric, hodnota text,
        hodnota_puvodni text, field text, status text, pricinaakce text, poznamka text, paralelni_blok text,
        prikaz text, field_cas interval)', setdom.tabulka(nazevtabulky));
END $$;

CREATE FUNCTION setdom.audittrail_chyby_vytvorit(nazevtabulky text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('CREATE TABLE IF NOT EXISTS setdom.%I (radek numeric, soubor text, zdroj text, chyba text)',
        setdom.tabulka(nazevtabulky));
END $$;

CREATE FUNCTION setdom.smazat_kontakty_tazsoubor(nazevtabulkykontakty text, nazevtabulkypagina text, ptazsoubor text)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('DELETE FROM setdom.%I k USING setdom.%I p WHERE k.pk = p.pk::double precision AND p.tazsoubor = $1',
        setdom.tabulka(nazevtabulkykontakty), setdom.tabulka(nazevtabulkypagina)) USING ptazsoubor;
END $$;

-- the region is the first two characters of TazSoubor; the Pagina table is named like the contacts'
CREATE FUNCTION setdom.smazat_kontakty_kraj(nazevtabulky text, kraj smallint) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('DELETE FROM setdom.%I k USING setdom.%I p WHERE k.pk = p.pk::double precision AND left(p.tazsoubor, 2) = $1',
        setdom.tabulka(nazevtabulky), replace(setdom.tabulka(nazevtabulky), '_kontakty', '_pagina')) USING kraj::text;
END $$;

CREATE FUNCTION setdom.smazat_kontakty(nazevtabulky text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('DELETE FROM setdom.%I', setdom.tabulka(nazevtabulky));
END $$;

CREATE FUNCTION setdom.smazat_audittrail_soubor(nazevtabulky text, psoubor text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('DELETE FROM setdom.%I WHERE soubor = $1', setdom.tabulka(nazevtabulky)) USING psoubor;
END $$;

CREATE FUNCTION setdom.smazat_audittrail_chyby_soubor(nazevtabulky text, psoubor text) RETURNS void LANGUAGE sql AS
$$ SELECT setdom.smazat_audittrail_soubor(nazevtabulky, psoubor) $$;

CREATE FUNCTION setdom.pagina_upsert_p(pnazevtabulky text, ppk text, pcisbytu smallint, pcisobec integer,
    pid_vyslsetr smallint, pid_vyslsetr_pred smallint, pmodul text, pnazobec text, pobdzar smallint,
    posobnicislo integer, ppocclendom text, ppocdom smallint, pposnav timestamp, ppoznamka text,
    prefrok smallint, prefobd smallint, pso smallint, ptazsoubor text, pvlna smallint, pvyslhd1 smallint,
    pvyslhd2 smallint) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('INSERT INTO setdom.%I (pk, cisbytu, cisobec, id_vyslsetr, id_vyslsetr_pred, modul, nazobec,
        obdzar, osobnicislo, pocclendom, pocdom, posnav, poznamka, refrok, refobd, so, tazsoubor, vlna, vyslhd1, vyslhd2)
        VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $18, $19, $20)
        ON CONFLICT (pk) DO UPDATE SET cisbytu = EXCLUDED.cisbytu, cisobec = EXCLUDED.cisobec,
        id_vyslsetr = EXCLUDED.id_vyslsetr, id_vyslsetr_pred = EXCLUDED.id_vyslsetr_pred, modul = EXCLUDED.modul,
        nazobec = EXCLUDED.nazobec, obdzar = EXCLUDED.obdzar, osobnicislo = EXCLUDED.osobnicislo,
        pocclendom = EXCLUDED.pocclendom, pocdom = EXCLUDED.pocdom, posnav = EXCLUDED.posnav,
        poznamka = EXCLUDED.poznamka, refrok = EXCLUDED.refrok, refobd = EXCLUDED.refobd, so = EXCLUDED.so,
        tazsoubor = EXCLUDED.tazsoubor, vlna = EXCLUDED.vlna, vyslhd1 = EXCLUDED.vyslhd1, vyslhd2 = EXCLUDED.vyslhd2',
        setdom.tabulka(pnazevtabulky))
    USING ppk, pcisbytu, pcisobec, pid_vyslsetr, pid_vyslsetr_pred, pmodul, pnazobec, pobdzar, posobnicislo,
        ppocclendom, ppocdom, pposnav, ppoznamka, prefrok, prefobd, pso, ptazsoubor, pvlna, pvyslhd1, pvyslhd2;
END $$;
