-- Stand-in for the product database (SQL Server) in PostgreSQL: the tables, columns and seed rows
-- that Db and AM.GetQuery use, in their plainest form, and the SQL Server built-ins their SQL calls.
-- Loaded into a fresh database by stubs/database.sh.

-- SQL Server built-ins
create function isnull(anyelement, anyelement) returns anyelement language sql immutable
  as 'select coalesce($1, $2)';
create function scope_identity() returns int language sql
  as 'select lastval()::int';

-- Settings
create table tblSetting (
  txtName varchar(100) primary key,
  txtValue varchar(400)
);
insert into tblSetting (txtName, txtValue) values
  ('DatabaseVersion', '1.0'),
  ('PersonNamePattern', 'givenName sn'),
  ('SetPersonManagers', '1'),
  ('ResolveForeignSecurityPrincipals', '1');

-- AM: classes and nodes
create table tblClass (
  intClassId int primary key,
  txtName varchar(100) not null,
  bComputer int not null default 0
);
insert into tblClass (intClassId, txtName, bComputer) values
  (-1, 'Computer', 1), (3, 'Templates', 0), (5, 'DesktopComputer', 1), (6, 'ComputerSet', 1),
  (7, 'User', 0), (30, 'Folder', 0), (34, 'AdLoadFolder', 0);

create table tblNode (
  intNodeId serial primary key,
  lintClassId int not null references tblClass (intClassId),
  lintParentId int references tblNode (intNodeId),
  txtName varchar(400),
  txtLDAPGUID varchar(50),
  bolHidden int not null default 0,
  bolAlert int not null default 0
);

-- AM: property kinds, values, AD_MAP, AD_STRUCTURE, mandatory kinds
create table tblKind (
  intKindId int primary key,
  txtName varchar(100) not null,
  txtType varchar(20) not null -- column holding its values: text, date or image
);
insert into tblKind (intKindId, txtName, txtType) values
  (1, 'Login', 'text'), (2, 'E-mail', 'text'), (3, 'Phone', 'text'), (4, 'Password last set', 'date'),
  (5, 'Operating system', 'text'), (6, 'Description', 'text');

-- A node's value of a kind: text (numbers, flags 1/0 too), a date, or an image; no row = no value
create table tblProperty (
  lintNodeId int not null references tblNode (intNodeId),
  lintKindId int not null references tblKind (intKindId),
  txtValue varchar(4000),
  dtmValue timestamp,
  imgValue bytea,
  primary key (lintNodeId, lintKindId)
);

-- AD class -> the attribute that finds a node without GUID: the value of kind lintKindId, or the
-- node's name when lintKindId is 0; lintClassId is the class of such nodes
create table AD_MAP (
  txtAdClass varchar(100) primary key,
  txtAdAttr varchar(100) not null,
  lintClassId int not null,
  lintKindId int not null
);
insert into AD_MAP (txtAdClass, txtAdAttr, lintClassId, lintKindId) values
  ('user', 'sAMAccountName', 7, 1), ('computer', 'cn', -1, 0), ('organizationalUnit', 'name', 30, 0);

-- AD attribute -> property kind; txtType picks the reader: string, int, float, bool, date (text,
-- /datetimeformat), largeintdate or image; bolFullOnly=1: written only on a full write (new node)
create table AD_STRUCTURE (
  txtAdClass varchar(100) not null,
  txtAdAttr varchar(100) not null,
  lintKindId int not null references tblKind (intKindId),
  txtType varchar(20) not null,
  bolFullOnly int not null default 0
);
insert into AD_STRUCTURE (txtAdClass, txtAdAttr, lintKindId, txtType, bolFullOnly) values
  ('user', 'sAMAccountName', 1, 'string', 1), ('user', 'mail', 2, 'string', 0),
  ('user', 'telephoneNumber', 3, 'string', 0), ('user', 'pwdLastSet', 4, 'largeintdate', 0),
  ('computer', 'operatingSystem', 5, 'string', 0), ('computer', 'description', 6, 'string', 1),
  ('organizationalUnit', 'description', 6, 'string', 0);

-- Kinds every node of a class must have a value of (else tblNode.bolAlert=1)
create table tblMandatoryKind (
  lintClassId int not null references tblClass (intClassId),
  lintKindId int not null references tblKind (intKindId)
);
insert into tblMandatoryKind (lintClassId, lintKindId) values (7, 3), (30, 6);

-- Computers collected by AM when AM.AddToTempTable is set
create table tmpComputer (lintNodeId int not null);

-- Administration: persons, roles, members, managers, rights, tPersonCust
-- A person: the node of class User and its kls_user row with the same id. bolRemoved: taken out of use.
create table kls_user (
  intUserId int primary key references tblNode (intNodeId),
  txtLogin varchar(400),
  txtName varchar(400),
  txtMail varchar(400),
  intLCID int not null default 0,
  bolDisabled int not null default 0,
  bolRemoved int not null default 0,
  txtSID varchar(200),
  txtDN varchar(1000),
  txtCompany varchar(400),
  txtPersonalNumber varchar(100),
  lintManagerId int references kls_user (intUserId),
  imgPortrait bytea,
  txtPortraitHash varchar(200)
);
create table tPersonCust (
  lintPersonId int not null references kls_user (intUserId),
  txtItem varchar(100) not null,
  txtValue varchar(4000),
  primary key (lintPersonId, txtItem)
);
-- Managers at every level (1: the direct manager)
create table kls_user_manager (
  lintUserId int not null references kls_user (intUserId),
  lintManagerId int not null references kls_user (intUserId),
  intLevel int not null,
  primary key (lintUserId, lintManagerId)
);
-- Roles; bolEveryone marks the built-in role that holds every person
create table kls_role (
  intRoleId serial primary key,
  txtName varchar(400),
  txtSID varchar(200),
  bolEveryone int not null default 0
);
insert into kls_role (txtName, bolEveryone) values ('Everyone', 1);
-- Direct members: persons and roles
create table kls_role_user (
  lintRoleId int not null references kls_role (intRoleId),
  lintUserId int not null references kls_user (intUserId),
  primary key (lintRoleId, lintUserId)
);
create table kls_role_role (
  lintRoleId int not null references kls_role (intRoleId),
  lintMemberRoleId int not null references kls_role (intRoleId),
  primary key (lintRoleId, lintMemberRoleId)
);
-- Effective members: direct and through member roles
create table kls_role_user_all (
  lintRoleId int not null references kls_role (intRoleId),
  lintUserId int not null references kls_user (intUserId),
  primary key (lintRoleId, lintUserId)
);
-- Sections, the rights of roles on them (higher is more) and each person's rights
create table kls_section (
  intSectionId serial primary key,
  txtName varchar(200) not null
);
create table kls_section_right (
  lintSectionId int not null references kls_section (intSectionId),
  lintRoleId int not null references kls_role (intRoleId),
  intRight int not null,
  primary key (lintSectionId, lintRoleId)
);
insert into kls_section (txtName) values ('Persons');
insert into kls_section_right (lintSectionId, lintRoleId, intRight) values (1, 1, 1);
create table kls_section_right_cache (
  lintSectionId int not null references kls_section (intSectionId),
  lintUserId int not null references kls_user (intUserId),
  intRight int not null,
  primary key (lintSectionId, lintUserId)
);
