-- The product's database in its plainest form (SQLite), with the rows the import needs.
create table tblClass (intClassId integer primary key, txtName text not null, bComputer integer not null default 0);
insert into tblClass values (3, 'Templates', 0), (5, 'Desktop computer', 1), (6, 'Computer set', 1), (7, 'User', 0),
  (30, 'Folder', 0), (34, 'AD import folder', 0), (47, 'Notebook', 1);

create table tblNode (intNodeId integer primary key, lintClassId integer not null, lintParentId integer, txtName text,
  txtLDAPGUID text, IsHidden integer not null default 0, bError integer not null default 0);
insert into tblNode (intNodeId, lintClassId, txtName) values (1, 34, 'Active Directory');

create table tblProperty (lintNodeId integer not null, lintKindId integer not null, txtValue);
create index ixProperty on tblProperty (lintNodeId, lintKindId);

-- AD class -> key attribute, node class and key property kind (0: the node name)
create table tblAdMap (txtAdClass text primary key, txtKeyAttr text not null, lintClassId integer not null, lintKindId integer not null);
insert into tblAdMap values ('user', 'sAMAccountName', 7, 1), ('computer', 'cn', 5, 0), ('organizationalUnit', 'ou', 30, 0);

-- AD attribute -> property kind; txtType names the AD.Param*OrNull helper that reads it:
-- string, int, float, bool, datetime (-dateformat), date, largeinteger, image
create table tblAdAttrMap (txtAdClass text not null, txtAdAttr text not null, lintKindId integer not null, txtType text not null);
insert into tblAdAttrMap values
  ('user', 'sAMAccountName', 1, 'string'), ('user', 'mail', 2, 'string'), ('user', 'objectSid', 3, 'string'),
  ('user', 'pwdLastSet', 4, 'string'), ('user', 'otherTelephone', 5, 'string'), ('user', 'userAccountControl', 6, 'int'),
  ('computer', 'dNSHostName', 10, 'string'), ('computer', 'operatingSystem', 11, 'string'), ('computer', 'objectSid', 3, 'string'),
  ('organizationalUnit', 'description', 20, 'string');

-- class (-1: every computer class) -> property kind that must have a value
create table tblMandatoryProperty (lintClassId integer not null, lintKindId integer not null);
insert into tblMandatoryProperty values (7, 2), (5, 11), (30, 20);

create table tblTmpComputer (lintNodeId integer not null);

create table tblRole (intRoleId integer primary key, txtName text, txtSID text not null unique);
create table tblRoleUser (lintRoleId integer not null, lintNodeId integer not null, primary key (lintRoleId, lintNodeId));
create table tblRoleRole (lintRoleId integer not null, lintMemberRoleId integer not null, primary key (lintRoleId, lintMemberRoleId));

create table tblPerson (lintNodeId integer primary key, txtName text, txtLogin text, intLCID integer, txtDN text,
  txtADPath text, bDisabled integer, imgPortrait blob, txtPortraitHash text, lintManagerId integer);
create table tblPersonManager (lintPersonId integer not null, lintManagerId integer not null, intLevel integer not null);

create table tblSetting (txtName text primary key, txtValue text);
insert into tblSetting values ('PersonManagers', '0'), ('PersonNamePattern', 'givenName sn');

-- foreign domains for resolving foreign security principals
create table tblForeignDomain (txtDomainSid text primary key, txtLdapPath text not null, bEnabled integer not null default 1);
