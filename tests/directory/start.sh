#!/bin/sh
# Starts the test domain directory: OpenLDAP's slapd on 127.0.0.1:$LDAP_PORT (default 3890), its data
# in the folder given, with the users of users.ldif (the first named like the account running this).
# Stop it with: kill $(cat <folder>/slapd.pid)
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=$1
rm -rf "$dir" && mkdir -p "$dir/db"
sed "s|@DIR@|$dir|; s|@HERE@|$here|" "$here/slapd.conf" > "$dir/slapd.conf"
sed "s|@USER@|$(id -un)|g" "$here/users.ldif" | slapadd -q -f "$dir/slapd.conf"
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:${LDAP_PORT:-3890}/"
for i in $(seq 50); do
    ldapsearch -x -H "ldap://127.0.0.1:${LDAP_PORT:-3890}/" -b dc=example,dc=com -s base >/dev/null 2>&1 && exit 0
    sleep 0.1
done
echo "slapd did not start" >&2
exit 1
