#!/usr/bin/env bash
# Запускает slapd (OpenLDAP из Debian) с тестовым каталогом на ldap://127.0.0.1:${LDAP_PORT:-3890}/.
# Суффикс dc=signal,dc=test; компьютеры — в ou=Computers. Данные — во временной папке.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
url="ldap://127.0.0.1:${LDAP_PORT:-3890}/"
probe() { ldapsearch -x -H "$url" -b dc=signal,dc=test -s base >/dev/null 2>&1; }
probe && exit 0 # уже запущен
work=$(mktemp -d /tmp/signal-slapd.XXXXXX)
mkdir -p "$work/data"
cat > "$work/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include $here/computer.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $work/slapd.pid
database mdb
suffix "dc=signal,dc=test"
rootdn "cn=admin,dc=signal,dc=test"
directory $work/data
CONF
slapadd -q -f "$work/slapd.conf" -l "$here/directory.ldif"
slapd -f "$work/slapd.conf" -h "$url"
for _ in $(seq 50); do
  probe && exit 0
  sleep 0.2
done
echo "slapd не ответил" >&2
exit 1
