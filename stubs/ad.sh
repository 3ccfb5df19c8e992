#!/usr/bin/env bash
# Stand-in for Active Directory: Samba's AD domain controller serving LDAP on loopback, with a small
# sample directory: corp.local (CORP) on 127.0.0.1 and, for foreign security principals, other.local
# (OTHER) on 127.0.0.2. Data lives outside the repo, in $AD_DIR (default /var/tmp/importad-ad).
# Usage: stubs/ad.sh start|stop. Binds: 'CORP\Administrator', or importer@corp.local in both domains;
# the password is $AD_PASS (default below).
set -euo pipefail
DIR=${AD_DIR:-/var/tmp/importad-ad}
PASS=${AD_PASS:-Imp0rt.Pass}
CORP_SID=S-1-5-21-1111-2222-3333
OTHER_SID=S-1-5-21-4444-5555-6666

stop() {
  for d in "$DIR/corp" "$DIR/other"; do
    [ -f "$d/samba.pid" ] && kill "$(cat "$d/samba.pid")" 2>/dev/null || true
    rm -f "$d/samba.pid"
  done
}

answers() { ldapsearch -x -H "ldap://$1" -s base -b '' >/dev/null 2>&1; }

# serve DIR IP REALM NETBIOS SID: provisions once, then serves LDAP on IP.
serve() {
  local d=$1 ip=$2
  [ -f "$d/samba.pid" ] && kill -0 "$(cat "$d/samba.pid")" 2>/dev/null && return 0
  if [ ! -f "$d/private/sam.ldb" ]; then
    rm -rf "$d"; mkdir -p "$d"
    samba-tool domain provision --realm="$3" --domain="$4" --domain-sid="$5" --server-role=dc \
      --dns-backend=NONE --adminpass="$PASS" --targetdir="$d" --host-ip="$ip" \
      --option="interfaces=$ip" --option="bind interfaces only=yes" >"$d.provision.log" 2>&1
  fi
  setsid samba -i -s "$d/etc/smb.conf" --option="server services=ldap" \
    --option="ldap server require strong auth=no" --option="pid directory=$d" \
    >"$d/samba.log" 2>&1 </dev/null &
  echo $! >"$d/samba.pid"
  for _ in $(seq 60); do answers "$ip" && return 0; sleep 0.5; done
  echo "Samba on $ip did not start; see $d/samba.log" >&2; exit 1
}

add() { LDAPTLS_REQCERT=never ldapmodify -a -x -H "ldaps://$1" -D "$2" -w "$PASS" >/dev/null; }
# sid IP DN: the objectSid of DN as text
sid() {
  ldapsearch -x -H "ldap://$1" -D "$2" -w "$PASS" -b "$3" -s base objectSid | sed -n 's/^objectSid:: //p' |
    python3 -c 'import base64,sys; b=base64.b64decode(sys.stdin.read()); n=b[1]
print("S-%d-%d-" % (b[0], int.from_bytes(b[2:8], "big")) + "-".join(str(int.from_bytes(b[8+4*i:12+4*i], "little")) for i in range(n)))'
}

populate() {
  local pw; pw=$(printf '"%s"' "$PASS" | iconv -t UTF-16LE | base64 -w0)
  local C='CORP\Administrator' base=DC=corp,DC=local
  add 127.0.0.2 'OTHER\Administrator' <<EOF
dn: CN=Olga Other,CN=Users,DC=other,DC=local
objectClass: user
sAMAccountName: olga
givenName: Olga
sn: Other
unicodePwd:: $pw
userAccountControl: 512

dn: CN=importer,CN=Users,DC=other,DC=local
objectClass: user
sAMAccountName: importer
userPrincipalName: importer@corp.local
unicodePwd:: $pw
userAccountControl: 512
EOF
  local olga; olga=$(sid 127.0.0.2 'OTHER\Administrator' "CN=Olga Other,CN=Users,DC=other,DC=local")
  add 127.0.0.1 "$C" <<EOF
dn: OU=Sales,$base
objectClass: organizationalUnit
description: Sales department

dn: OU=EMEA,OU=Sales,$base
objectClass: organizationalUnit

dn: OU=IT,$base
objectClass: organizationalUnit
description: IT department

dn: CN=importer,CN=Users,$base
objectClass: user
sAMAccountName: importer
userPrincipalName: importer@corp.local
unicodePwd:: $pw
userAccountControl: 512

dn: CN=Dave Boss,OU=IT,$base
objectClass: user
sAMAccountName: dave
givenName: Dave
sn: Boss
mail: dave@corp.local
countryCode: 840
unicodePwd:: $pw
userAccountControl: 512

dn: CN=Bob Lead,OU=Sales,$base
objectClass: user
sAMAccountName: bob
givenName: Bob
sn: Lead
mail: bob@corp.local
manager: CN=Dave Boss,OU=IT,$base
countryCode: 203
unicodePwd:: $pw
userAccountControl: 512

dn: CN=Ann Smith,OU=Sales,$base
objectClass: user
sAMAccountName: ann
givenName: Ann
sn: Smith
mail: ann@corp.local
manager: CN=Bob Lead,OU=Sales,$base
preferredLanguage: de
otherTelephone: 111
otherTelephone: 222
thumbnailPhoto:: /9j/4AAQSkZJRgABAQ==
unicodePwd:: $pw
userAccountControl: 512

dn: CN=Carol White,OU=EMEA,OU=Sales,$base
objectClass: user
sAMAccountName: carol
givenName: Carol
sn: White
unicodePwd:: $pw
userAccountControl: 512

dn: CN=Eve Gone,OU=IT,$base
objectClass: user
sAMAccountName: eve
givenName: Eve
sn: Gone
userAccountControl: 546

dn: CN=PC1,OU=Sales,$base
objectClass: computer
sAMAccountName: PC1\$
dNSHostName: pc1.corp.local
operatingSystem: Windows 11
userAccountControl: 4128

dn: CN=SRV1,OU=IT,$base
objectClass: computer
sAMAccountName: SRV1\$
dNSHostName: srv1.corp.local
userAccountControl: 4128

dn: CN=OLD1,OU=IT,$base
objectClass: computer
sAMAccountName: OLD1\$
userAccountControl: 4130

dn: CN=Sales Leads,OU=Sales,$base
objectClass: group
member: CN=Bob Lead,OU=Sales,$base
member: CN=Dave Boss,OU=IT,$base

dn: CN=Sales Team,OU=Sales,$base
objectClass: group
member: CN=Ann Smith,OU=Sales,$base
member: CN=Carol White,OU=EMEA,OU=Sales,$base
member: CN=Sales Leads,OU=Sales,$base

dn: CN=Sales Leads,OU=Sales,$base
changetype: modify
add: member
member: CN=Sales Team,OU=Sales,$base

dn: CN=IT Staff,OU=IT,$base
objectClass: group
member: CN=Eve Gone,OU=IT,$base
member: CN=Ann Smith,OU=Sales,$base
member: CN=Dave Boss,OU=IT,$base

dn: CN=Partners,CN=Users,$base
objectClass: group
member: CN=S-1-5-11,CN=ForeignSecurityPrincipals,$base
member: <SID=S-1-5-21-9-9-9-1001>
member: <SID=S-1-5-21-7-7-7-1001>
member: <SID=$OTHER_SID-9999>
member: <SID=$olga>
EOF
  local it; it=$(sid 127.0.0.1 "$C" "CN=IT Staff,OU=IT,$base")
  add 127.0.0.1 "$C" <<EOF
dn: CN=Dave Boss,OU=IT,$base
changetype: modify
replace: primaryGroupID
primaryGroupID: ${it##*-}
EOF
}

start() {
  command -v samba >/dev/null && command -v ldapmodify >/dev/null && command -v ip >/dev/null || {
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends \
      samba-ad-dc samba-ad-provision ldap-utils iproute2 >/dev/null; }
  ip addr show dev lo | grep -q 127.0.0.2 || ip addr add 127.0.0.2/8 dev lo
  mkdir -p "$DIR"
  serve "$DIR/corp" 127.0.0.1 CORP.LOCAL CORP $CORP_SID
  serve "$DIR/other" 127.0.0.2 OTHER.LOCAL OTHER $OTHER_SID
  [ -f "$DIR/populated" ] || { populate; touch "$DIR/populated"; }
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
