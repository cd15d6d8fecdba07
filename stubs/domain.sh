#!/usr/bin/env bash
# Starts the test directory: two real Samba AD domain controllers on loopback, CORP.EXAMPLE
# (dc1.corp.example, 127.0.0.1) and OTHER.EXAMPLE (dc2.other.example, 127.0.0.2), with the sample
# users, groups, computers and the trust ImportAD reads. Data lives in /var/lib/importad-samba.
# Run as root; running it again provisions, starts and adds only what is missing.
set -euo pipefail
B=/var/lib/importad-samba
export PATH=/usr/sbin:/usr/bin:/sbin:/bin DEBIAN_FRONTEND=noninteractive
say() { echo "domain.sh: $*"; }

need=$(for p in samba-ad-dc ldap-utils ldb-tools; do
  dpkg-query -W -f='${Status}\n' $p 2>/dev/null | grep -q 'ok installed' || echo $p; done)
if [ -n "$need" ]; then
  say "installing" $need
  { apt-get update -q && apt-get install -y -q $need; } </dev/null >/tmp/importad-apt.log 2>&1 ||
    { tail -20 /tmp/importad-apt.log; exit 1; }
fi

grep -qw dc1.corp.example /etc/hosts || echo '127.0.0.1 corp.example dc1.corp.example' >>/etc/hosts
grep -qw dc2.other.example /etc/hosts || echo '127.0.0.2 other.example dc2.other.example' >>/etc/hosts

up() { ldapsearch -x -o nettimeout=5 -H ldap://$1 -s base -b '' >/dev/null 2>&1; }

# dc <folder> <realm> <NetBIOS domain> <host name> <address>
dc() {
  local d=$B/$1 r=$2 w=$3 h=$4 ip=$5
  if [ ! -e $d/provisioned ]; then
    say "provisioning $r in $d"
    rm -rf $d && mkdir -p $d
    cat >$d/smb.conf <<EOF
[global]
	netbios name = ${h^^}
	workgroup = $w
	realm = $r
	server role = active directory domain controller
	server services = ldap
	interfaces = $ip/8
	bind interfaces only = yes
	ldap server require strong auth = no
	log file = $d/log
	pid directory = $d/run
	lock directory = $d/lock
	state directory = $d/state
	cache directory = $d/cache
	private dir = $d/private
	binddns dir = $d/bind-dns
	ncalrpc dir = $d/ncalrpc
	winbindd socket directory = $d/winbindd
	ntp signd socket directory = $d/ntp_signd
[sysvol]
	path = $d/state/sysvol
[netlogon]
	path = $d/state/sysvol/${r,,}/scripts
EOF
    samba-tool domain provision -s $d/smb.conf --realm=$r --domain=$w --host-name=$h --host-ip=$ip \
      --server-role=dc --dns-backend=NONE --adminpass=Admin.Pass1 >$d/provision.log 2>&1 ||
      { tail -20 $d/provision.log; exit 1; }
    touch $d/provisioned
  fi
  if ! up $ip; then
    say "starting $h.${r,,} on $ip"
    setsid nohup samba -s $d/smb.conf -i -M single </dev/null >>$d/samba.log 2>&1 &
  fi
}
dc corp CORP.EXAMPLE CORP dc1 127.0.0.1
dc other OTHER.EXAMPLE OTHER dc2 127.0.0.2
for ip in 127.0.0.1 127.0.0.2; do
  for i in $(seq 60); do up $ip && break; sleep 1; done
  up $ip || { say "no LDAP on $ip"; exit 1; }
done
say "domain controllers answer"

# Samba's python bindings belong to the system python; they write sam.ldb, which the running DCs see.
/usr/bin/python3 - <<'EOF'
import ldb
from samba.samdb import SamDB
from samba.auth import system_session
from samba.param import LoadParm
from samba.dcerpc import security
from samba.ndr import ndr_pack, ndr_unpack

def open_db(name):
    lp = LoadParm()
    lp.load('/var/lib/importad-samba/%s/smb.conf' % name)
    return SamDB(lp.private_path('sam.ldb'), session_info=system_session(), lp=lp)

corp, other = open_db('corp'), open_db('other')

def get(s, dn, attr):
    try:
        return s.search(dn, scope=ldb.SCOPE_BASE, attrs=[attr])[0].get(attr)
    except ldb.LdbError as e:
        if e.args[0] != ldb.ERR_NO_SUCH_OBJECT: raise

def add(s, rdn, **attrs):
    dn = '%s,%s' % (rdn, s.domain_dn())
    if get(s, dn, 'objectClass') is None:
        print('domain.sh: adding', dn)
        s.add(dict(dn=dn, **attrs))
    return dn

def sid(s, dn):
    return str(ndr_unpack(security.dom_sid, get(s, dn, 'objectSid')[0]))

def user(s, cn, ou, sam, pw='Sample.Pass1', uac=512, **attrs):
    dom = s.domain_dns_name()
    if ' ' in cn: attrs.update(givenName=cn.split()[0], sn=cn.split()[1])
    attrs.setdefault('userPrincipalName', sam + '@' + dom)
    return add(s, 'CN=%s,%s' % (cn, ou), objectClass='user', sAMAccountName=sam, displayName=cn,
               mail=sam + '@' + dom, userAccountControl=str(uac),
               unicodePwd=('"%s"' % pw).encode('utf-16-le'), **attrs)

def computer(cn, ou, uac=4096, **attrs):
    return add(corp, 'CN=%s,%s' % (cn, ou), objectClass='computer', sAMAccountName=cn + '$',
               userAccountControl=str(uac), dNSHostName=cn.lower() + '.corp.example',
               operatingSystem='Linux', **attrs)

def group(cn, ou):
    return add(corp, 'CN=%s,%s' % (cn, ou), objectClass='group', sAMAccountName=cn)

def members(g, *wanted):  # (dn the member ends up as, value to add)
    have = {str(v, 'utf-8').lower() for v in get(corp, g, 'member') or []}
    for dn, value in wanted:
        if dn.lower() not in have:
            print('domain.sh: adding member', dn)
            m = ldb.Message(ldb.Dn(corp, g))
            m['member'] = ldb.MessageElement(value, ldb.FLAG_MOD_ADD, 'member')
            corp.modify(m)

# a tiny valid 8x8 grey JPEG: one block, DC and AC tables with a single 1-bit code each
jpeg = bytes.fromhex('ffd8ffe000104a46494600010100000100010000ffdb004300' + '01' * 64 +
                     'ffc0000b080008000801011100' + ''.join('ffc40014%s01' % c + '00' * 16 for c in ('00', '10'))
                     + 'ffda0008010100003f003fffd9')

add(corp, 'OU=Sales', objectClass='organizationalUnit')
add(corp, 'OU=Team,OU=Sales', objectClass='organizationalUnit')
bob = user(corp, 'Bob Novak', 'OU=Sales', 'bob', countryCode='203', telephoneNumber='+420 555 0101')
ann = user(corp, 'Ann Lee', 'OU=Sales', 'ann', telephoneNumber='+420 555 0100', company='Corp Ltd',
           employeeNumber='E100', preferredLanguage='cs', thumbnailPhoto=jpeg, manager=bob)
user(corp, 'Carl Berg', 'OU=Sales', 'carl', uac=514)
gina = user(corp, 'Gina Ross', 'OU=Sales', 'gina')
dave = user(corp, 'Dave Kern', 'OU=Team,OU=Sales', 'dave')
eve = user(corp, 'Eve Stone', 'CN=Users', 'eve')
frank = user(other, 'Frank Hill', 'CN=Users', 'frank')
for s in corp, other:
    user(s, 'importer', 'CN=Users', 'importer', pw='Import.Pass1',
         userPrincipalName='importer@corp.example', description='ImportAD service account')
# a whole-domain import reads entries (e.g. CN=NTDS Quotas) that only administrators may read
members('CN=Domain Admins,CN=Users,' + corp.domain_dn(), ('CN=importer,CN=Users,' + corp.domain_dn(),) * 2)
computer('PC01', 'OU=Sales', description='Sales desk 1', operatingSystemVersion='6.1')
computer('PC02', 'OU=Sales', uac=4098, description='Sales desk 2 (disabled)')
computer('PC03', 'OU=Team,OU=Sales', description='Team desk')
computer('SRV01', 'CN=Computers', description='File server')
staff = group('Sales Staff', 'OU=Sales')
leads = group('Team Leads', 'OU=Team,OU=Sales')

fsp = lambda s: ('CN=%s,CN=ForeignSecurityPrincipals,%s' % (s, corp.domain_dn()), '<SID=%s>' % s)
wk = fsp('S-1-5-11')[0]  # the provision made it; <SID=S-1-5-11> would also match its Configuration twin
members(staff, (ann, ann), (bob, bob), (leads, leads), (eve, eve), (wk, wk),
        fsp(sid(other, frank)), fsp('S-1-5-21-999-888-777-1234'))
members(leads, (dave, dave))
try:
    members(leads, (staff, staff))
except ldb.LdbError as e:
    print('domain.sh: Team Leads does not take Sales Staff:', e.args[1])

rid = sid(corp, staff).rsplit('-', 1)[1]
if str(get(corp, gina, 'primaryGroupID')[0]) != rid:
    members(staff, (gina, gina))
    m = ldb.Message(ldb.Dn(corp, gina))
    m['primaryGroupID'] = ldb.MessageElement(rid, ldb.FLAG_MOD_REPLACE, 'primaryGroupID')
    corp.modify(m)

add(corp, 'CN=other.example,CN=System', objectClass='trustedDomain', trustPartner='other.example',
    flatName='OTHER', securityIdentifier=ndr_pack(security.dom_sid(other.get_domain_sid())),
    trustDirection='3', trustType='2', trustAttributes='4')
EOF

for url in ldap://dc1.corp.example ldap://other.example; do
  ldapsearch -x -o nettimeout=5 -H $url -D importer@corp.example -w Import.Pass1 -s base -b '' >/dev/null ||
    { say "importer@corp.example cannot bind to $url"; exit 1; }
done
say "CORP.EXAMPLE and OTHER.EXAMPLE ready"
