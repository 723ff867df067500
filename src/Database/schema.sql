-- Databaze PPO serveru (schema vas): tabulky, ktere pouzivaji transakcni protokoly
CREATE SCHEMA vas;

CREATE SEQUENCE vas.gin_log_seq;	-- cisla logu session
CREATE SEQUENCE vas.gin_pid_seq;	-- identifikatory dokumentu
CREATE SEQUENCE vas.gin_ixb_seq;	-- identifikatory elektronickych souboru

-- parametry aplikace
CREATE TABLE vas.gintsconf (nazev varchar(30) PRIMARY KEY, hodnota varchar(254));

-- referenti (uzivatele)
CREATE TABLE vas.ginszmp (ixs_zmp varchar(12) PRIMARY KEY, login varchar(30) UNIQUE, nazev_rf varchar(100), ixs_fun varchar(12));

-- subjekty (ESU): vlastni organizace, odesilatele, adresati
CREATE TABLE vas.ginsesu (ixs_esu varchar(12) PRIMARY KEY, ob_jmeno varchar(254), ulice varchar(100), psc varchar(10), obec varchar(100), ico varchar(12), dic varchar(14));

-- externi systemy; priz_this = 1 je tato instalace
CREATE TABLE vas.gintsext (id_nss varchar(50), priz_this smallint DEFAULT 0);

-- typy objektu a kategorie udalosti
CREATE TABLE vas.gincobj (typ_obj smallint PRIMARY KEY, typ_obj_txt varchar(100));
CREATE TABLE vas.gincevn (ktg_evn smallint PRIMARY KEY, nazev varchar(100), priz_gen smallint DEFAULT 0, priz_xml smallint DEFAULT 0);

-- udalosti a jejich parametry
CREATE TABLE vas.ginsevn (evn_por_cislo int PRIMARY KEY, dat_evn timestamp NOT NULL, ktg_evn smallint, proces_txt varchar(254), sxs_subj varchar(30), zmenu_prov varchar(12), typ_subj smallint);
CREATE TABLE vas.gindevn (evn_por_cislo int REFERENCES vas.ginsevn, radek int, var_name_txt varchar(100), var_value_txt varchar(2000), PRIMARY KEY (evn_por_cislo, radek));

-- udalosti vybrane pro log session
CREATE TABLE vas.gintevn (log_por_cislo int, evn_por_cislo int, dat_evn timestamp, ktg_evn smallint, proces_txt varchar(254), sxs_subj varchar(30), zmenu_prov varchar(12), typ_subj smallint);
CREATE TABLE vas.gintevd (log_por_cislo int, evn_por_cislo int, radek int, var_name_txt varchar(100), var_value_txt varchar(2000));

-- historie spravy systemu
CREATE TABLE vas.ginhadm (datum timestamp, zmenu_prov varchar(12), faze varchar(50), login_uziv varchar(30), ip_adr varchar(40), typ_obj smallint, nazev varchar(254), sxs varchar(30));

-- typy pisemnosti: s_gen_cj = 1 dostava c.j.
CREATE TABLE vas.sslstyp (ixs varchar(12) PRIMARY KEY, c_styp varchar(12), nazev varchar(100), s_gen_cj smallint DEFAULT 0, st_utaj_id smallint);

-- dokumenty a spisy (priz_vl = 1 vlastni, priz_spis = 1 spis, stav = 1 stornovany)
CREATE TABLE vas.wflspid (ixp varchar(12) PRIMARY KEY, ixp_souvis varchar(12), nazev varchar(254), ixs_typ varchar(12), st_utaj_id smallint,
	spis_pl varchar(30), spis_znak varchar(30), akt_znacka varchar(50), poznamka varchar(254), priz_vl smallint DEFAULT 0, priz_spis smallint DEFAULT 0,
	ixp_spis varchar(12), ixs_esu varchar(12), zpusob_dor_txt varchar(100), ixs_fun varchar(12), dat_mpd0 timestamp,
	s_ele int DEFAULT 0, s_fyz int DEFAULT 1, typ_ag int DEFAULT 0, stav smallint DEFAULT 0, duvod_storna varchar(254), dat_storna timestamp,
	dat_zmena timestamp, zmenu_prov varchar(12));

-- elektronicke soubory dokumentu (typ_elp 0 obraz/original, 20 priloha)
CREATE TABLE vas.wflsele (ixb varchar(14) PRIMARY KEY, ixp varchar(12) REFERENCES vas.wflspid, typ_elp smallint, por_cis smallint, ser_cislo smallint DEFAULT 1,
	soubor varchar(254), titulek varchar(254), popis varchar(254), priz_ro smallint, podepsano smallint, data bytea,
	hash1 varchar(128), alg_hash1 varchar(30), hash2 varchar(128), alg_hash2 varchar(30), dat_zmena timestamp, zmenu_prov varchar(12));

-- historie zmen dokumentu
CREATE TABLE vas.wflhist (ixp varchar(12) REFERENCES vas.wflspid, dat_zmena timestamp, zmenu_prov varchar(12), zmena_txt varchar(254), poznamka varchar(254));

-- vypravy (odeslane dokumenty)
CREATE TABLE vas.sslodes (ixp varchar(12) REFERENCES vas.wflspid, dat_odes timestamp, ixs_esu varchar(12), zpusob_odes_txt varchar(100));

-- certifikaty pro podpis: otisk certifikatu v ulozisti
CREATE TABLE vas.wflscer (ixs_cer varchar(12) PRIMARY KEY, otisk varchar(100), nazev varchar(100));

-- docasny seznam dokumentu session
CREATE TABLE vas.ssltprd (log_por_cislo int, ixp varchar(12), poradi int);

-- ciselne rady c.j.
CREATE TABLE vas.wflsdcj (rok smallint, ixs_fun varchar(12), posl_cislo int, PRIMARY KEY (rok, ixs_fun));

-- vygenerovane protokoly
CREATE TABLE vas.ppotprt (ixp varchar(12), ixb varchar(14), typ smallint, dat_od timestamp, dat_do timestamp, nazev varchar(254), soubor varchar(254),
	dat_zmena timestamp, zmenu_prov varchar(12));

-- udalosti jednoho objektu do logu session
CREATE FUNCTION vas.gspg_ssl_mkpidevn(p_log_por_cislo int, p_typ smallint, p_ixp varchar) RETURNS void AS $$
	INSERT INTO vas.gintevn (log_por_cislo, evn_por_cislo, dat_evn, ktg_evn, proces_txt, sxs_subj, zmenu_prov, typ_subj)
		SELECT p_log_por_cislo, evn_por_cislo, dat_evn, ktg_evn, proces_txt, sxs_subj, zmenu_prov, typ_subj FROM vas.ginsevn WHERE sxs_subj = p_ixp;
	INSERT INTO vas.gintevd (log_por_cislo, evn_por_cislo, radek, var_name_txt, var_value_txt)
		SELECT p_log_por_cislo, d.evn_por_cislo, d.radek, d.var_name_txt, d.var_value_txt FROM vas.gindevn d
		JOIN vas.ginsevn s ON s.evn_por_cislo = d.evn_por_cislo WHERE s.sxs_subj = p_ixp;
$$ LANGUAGE sql;
