-- STAND-IN data for the SQL Server stand-in: the Dynamics GP tables that the program reads, kept in
-- PostgreSQL (one schema per GP database: dynamics, two, three), with GP's column names and types and a
-- small sample data set. Payment dates are relative to today (months back from the first of this month),
-- so the program's default one-year range covers them. Run by stubs/SqlServer/start; safe to run twice.
\set ON_ERROR_STOP on
set client_min_messages = warning;

-- SQL Server compares strings case-insensitively (INFORMATION_SCHEMA look-ups)
do $$ begin
  if not exists (select from pg_collation where collname = 'ci') then
    create collation public.ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
  end if;
end $$;

-- DB_ID and HAS_DBACCESS, from PostgreSQL's catalog and the login's privileges
create or replace function public.db_id(db text) returns int language sql stable
  as $$ select oid::int from pg_namespace where nspname = lower(rtrim(db)) $$;
create or replace function public.has_dbaccess(db text) returns int language sql stable
  as $$ select has_schema_privilege(oid, 'USAGE')::int from pg_namespace where nspname = lower(rtrim(db)) $$;

drop schema if exists dynamics, two, three cascade;
create schema dynamics;

-- system database: companies, registration, user security and company access, MEEP setup
create table dynamics.SY01500 (
  CMPANYID smallint not null, CMPNYNAM char(65) not null, INTERID char(5) not null,
  ADRCNTCT char(61) not null default '', ADDRESS1 char(61) not null default '', ADDRESS2 char(61) not null default '',
  ADDRESS3 char(61) not null default '', CITY char(35) not null default '', STATE char(29) not null default '',
  ZIPCODE char(11) not null default '', PHONE1 char(21) not null default '', FAXNUMBR char(21) not null default '',
  DUNS_Number char(11) not null default '', TAXREGTN char(25) not null default '');
create table dynamics.SY03500 (SITENAME char(65) not null, SiteAccountNumber int not null);
create table dynamics.SY10500 (USERID char(15) not null, CMPANYID smallint not null, SECURITYROLEID char(25) not null);
create table dynamics.SY60100 (USERID char(15) not null, CMPANYID smallint not null);
create table dynamics.MEEP_CompanyStatus_SETP (CMPANYID smallint not null, MEEP_EnrollmentStatus smallint not null);

insert into dynamics.SY01500 values
  (1, 'Fabrikam, Inc.', 'TWO', 'Ann Beebe', '4277 West Oak Parkway', 'Suite 100', '', 'Chicago', 'IL', '60601-4277', '31255501010000', '31255501020000', '123456789', '12-3456789'),
  (2, 'Zalvario Three Ltd.', 'THREE', 'Sam Lee', '12 Harbour Road', '', '', 'Boston', 'MA', '02110', '61755501000000', '', '', '98-7654321');
insert into dynamics.SY03500 values ('Zalvario Sample Site', 20241);
insert into dynamics.SY10500 values ('lessonuser1', 1, 'AP CLERK*');
insert into dynamics.SY60100 values ('lessonuser1', 1);
insert into dynamics.MEEP_CompanyStatus_SETP values (1, 3), (2, 3);

-- each company database: vendors, addresses, paid transactions, applies, e-mail, card vendors, currency
create function pg_temp.company(db text) returns void language plpgsql as $f$ begin
  execute format($$
    create schema %1$I;
    create table %1$I.PM00200 (VENDORID char(15) not null, VENDNAME char(65) not null, VNDCHKNM char(65) not null,
      VADDCDPR char(15) not null, VADCDTRO char(15) not null, TXIDNMBR char(11) not null default '',
      VENDSTTS smallint not null default 1, CURNCYID char(15) not null default '');
    create table %1$I.PM00300 (VENDORID char(15) not null, ADRSCODE char(15) not null, VNDCNTCT char(61) not null default '',
      ADDRESS1 char(61) not null default '', ADDRESS2 char(61) not null default '', ADDRESS3 char(61) not null default '',
      CITY char(35) not null default '', STATE char(29) not null default '', ZIPCODE char(11) not null default '',
      CCode char(7) not null default '', PHNUMBR1 char(21) not null default '', FAXNUMBR char(21) not null default '');
    create table %1$I.PM30200 (VCHRNMBR char(21) not null, DOCTYPE smallint not null, VENDORID char(15) not null,
      DOCDATE timestamp not null, DOCAMNT numeric(19,5) not null, BCHSOURC char(15) not null, PYENTTYP smallint not null,
      VOIDED smallint not null default 0, CURNCYID char(15) not null default '', VADCDTRO char(15) not null default '',
      DINVPDOF timestamp not null default '1900-01-01');
    create table %1$I.PM30300 (VCHRNMBR char(21) not null, DOCTYPE smallint not null, APTVCHNM char(21) not null,
      APTODCTY smallint not null, APPLDAMT numeric(19,5) not null);
    create table %1$I.SY01200 (Master_Type char(3) not null, Master_ID char(31) not null, ADRSCODE char(15) not null,
      INET1 char(201) not null default '', EmailToAddress text);
    create table %1$I.SY03100 (CARDNAME char(15) not null, VENDORID char(15) not null);
    create table %1$I.MC40000 (FUNLCURR char(15) not null);
    create table %1$I.MEEP_VendorEnrollment (VENDORID char(15) not null, MEEP_EnrollmentStatus smallint not null);
    insert into %1$I.MC40000 values ('Z-US$');
    insert into %1$I.PM00200 values ('SHARED0001', 'Shared Supplies', 'Shared Supplies Inc.', 'PRIMARY', 'PRIMARY', '11-1111111');
    insert into %1$I.PM00300 values ('SHARED0001', 'PRIMARY', 'Pat Shared', '1 Common Way', '', '', 'Denver', 'CO', '80202', 'US', '30355501000000');
    insert into %1$I.SY01200 values ('VEN', 'SHARED0001', 'PRIMARY', 'ap@shared.example', null);
  $$, db);
end $f$;
select pg_temp.company('two'), pg_temp.company('three');

-- payments: (voucher, vendor, months back, amount, batch source, payment type, voided, currency)
create function pg_temp.pay(db text, v char(21), vendor char(15), months int, amount numeric, source char(15), paytype smallint,
                            voided smallint default 0, currency char(15) default 'Z-US$') returns void language plpgsql as $f$ begin
  execute format('insert into %I.PM30200 values ($1, 6, $2, $3, $4, $5, $6, $7, $8, $9, $3)', db)
    using v, vendor, date_trunc('month', localtimestamp) - make_interval(months => months) + interval '9 days', amount, source, paytype, voided, currency, '';
end $f$;

insert into two.PM00200 (VENDORID, VENDNAME, VNDCHKNM, VADDCDPR, VADCDTRO, TXIDNMBR, VENDSTTS) values
  ('ACETRAVE0001', 'A Travel Company', 'A Travel Company Ltd.', 'PRIMARY', 'REMIT TO', '22-2222222', 1),
  ('AMEXCARD0001', 'American Express', 'American Express', 'PRIMARY', 'PRIMARY', '', 1),
  ('INACTIVE0001', 'Closed Vendor', 'Closed Vendor', 'PRIMARY', 'PRIMARY', '', 2),
  ('PARTIAL0001', 'Partial Data Vendor', 'Partial Data Vendor', 'PRIMARY', 'PRIMARY', '33-3333333', 1),
  ('MISSING0001', 'Missing Data Vendor', 'Missing Data Vendor', 'PRIMARY', 'PRIMARY', '', 1),
  ('NEWVEND0001', 'New Enrollment Vendor', 'New Enrollment Vendor', 'PRIMARY', 'PRIMARY', '', 1);
insert into two.PM00300 values
  ('ACETRAVE0001', 'PRIMARY', 'Ann Travel', '10 Main Street', '', '', 'Chicago', 'IL', '60602', 'US', '31255502000000'),
  ('ACETRAVE0001', 'REMIT TO', 'Ann Travel', 'PO Box 99', '', '', 'Chicago', 'IL', '60690', 'US', '31255502000000'),
  ('AMEXCARD0001', 'PRIMARY', '', '200 Vesey Street', '', '', 'New York', 'NY', '10285', 'US', '80055500000000'),
  ('INACTIVE0001', 'PRIMARY', '', '5 Old Road', '', '', 'Chicago', 'IL', '60603', 'US', '31255503000000'),
  ('PARTIAL0001', 'PRIMARY', 'Paul Partial', '7 Half Street', '', '', 'Chicago', '', '60604', 'US', ''),
  ('MISSING0001', 'PRIMARY', '', '', '', '', '', '', '', '', ''),
  ('NEWVEND0001', 'PRIMARY', '', '9 New Street', '', '', 'Chicago', 'IL', '60605', 'US', '31255505000000');
insert into two.SY01200 values ('VEN', 'ACETRAVE0001', 'REMIT TO', 'ap@acetravel.example', 'remit@acetravel.example');
insert into two.SY03100 values ('American Expres', 'AMEXCARD0001');
insert into two.MEEP_VendorEnrollment values ('ACETRAVE0001', 3), ('NEWVEND0001', 1);
insert into two.PM30200 values ('INV-0001', 1, 'ACETRAVE0001', localtimestamp - interval '400 days', 1000, 'PM_Trxent', 0, 0, 'Z-US$', 'REMIT TO', '1900-01-01');
insert into two.PM30300 values ('PMT-0001', 6, 'INV-0001', 1, 1000);
select pg_temp.pay('two', 'PMT-0001', 'ACETRAVE0001', 1, 1000, 'XPM_Cchecks', 0::smallint),  -- computer check
       pg_temp.pay('two', 'PMT-0002', 'ACETRAVE0001', 2, 500, 'XPM_Cchecks', 3::smallint),   -- EFT
       pg_temp.pay('two', 'PMT-0003', 'ACETRAVE0001', 3, 200, 'PM_Payment', 0::smallint),    -- manual check
       pg_temp.pay('two', 'PMT-0004', 'ACETRAVE0001', 4, 300, 'PM_Trxent', 0::smallint),     -- transaction entry
       pg_temp.pay('two', 'PMT-0005', 'ACETRAVE0001', 5, 50, 'PM_Payment', 1::smallint),     -- cash
       pg_temp.pay('two', 'PMT-0006', 'ACETRAVE0001', 6, 75, 'PM_Payment', 2::smallint),     -- credit card
       pg_temp.pay('two', 'PMT-0007', 'ACETRAVE0001', 7, 999, 'XPM_Cchecks', 0::smallint, 1::smallint),             -- voided
       pg_temp.pay('two', 'PMT-0008', 'ACETRAVE0001', 8, 444, 'XPM_Cchecks', 0::smallint, 0::smallint, 'Z-EURO'),  -- foreign currency
       pg_temp.pay('two', 'PMT-0009', 'ACETRAVE0001', 14, 888, 'XPM_Cchecks', 0::smallint),  -- before the range
       pg_temp.pay('two', 'PMT-0010', 'AMEXCARD0001', 2, 1234, 'XPM_Cchecks', 0::smallint),  -- credit card vendor
       pg_temp.pay('two', 'PMT-0011', 'INACTIVE0001', 3, 111, 'XPM_Cchecks', 0::smallint),  -- inactive vendor
       pg_temp.pay('two', 'PMT-0012', 'PARTIAL0001', 4, 120, 'XPM_Cchecks', 3::smallint),
       pg_temp.pay('two', 'PMT-0013', 'MISSING0001', 5, 130, 'XPM_Cchecks', 0::smallint),
       pg_temp.pay('two', 'PMT-0014', 'NEWVEND0001', 6, 140, 'XPM_Cchecks', 0::smallint),   -- enrollment status New
       pg_temp.pay('two', 'PMT-0015', 'SHARED0001', 2, 400, 'XPM_Cchecks', 0::smallint);

insert into three.PM00200 values ('THREEVEN0001', 'Harbour Services', 'Harbour Services', 'PRIMARY', 'PRIMARY', '44-4444444');
insert into three.PM00300 values ('THREEVEN0001', 'PRIMARY', 'Hal Harbour', '3 Dock Street', '', '', 'Boston', 'MA', '02111', 'US', '61755503000000');
select pg_temp.pay('three', 'PMT-0101', 'SHARED0001', 3, 700, 'XPM_Cchecks', 0::smallint),
       pg_temp.pay('three', 'PMT-0102', 'THREEVEN0001', 4, 250, 'XPM_Cchecks', 3::smallint);

-- logins: sa may open both companies; lessonuser1 only TWO (GP company access and PostgreSQL privileges)
do $$ begin
  if not exists (select from pg_roles where rolname = 'sa') then create role sa login; end if;
  if not exists (select from pg_roles where rolname = 'lessonuser1') then create role lessonuser1 login; end if;
end $$;
alter role sa password 'GpSample#2024';
alter role lessonuser1 password 'Lesson#2024';
grant usage on schema dynamics, two, three to sa;
grant select on all tables in schema dynamics, two, three to sa;
grant usage on schema dynamics, two to lessonuser1;
grant select on all tables in schema dynamics, two to lessonuser1;
