#!/usr/bin/env bash
# Starts the private slapd of the DirectoryHarvester tests on ldap://127.0.0.1:3389/ (slapd.conf, entries.ldif):
# a fresh database in /tmp/marshal-slapd/db, pid in /tmp/marshal-slapd/slapd.pid. Does nothing when something
# already answers on 127.0.0.1:3389. Stop it with: kill "$(cat /tmp/marshal-slapd/slapd.pid)"
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
if (exec 3<>/dev/tcp/127.0.0.1/3389) 2>/dev/null; then exit 0; fi
rm -rf /tmp/marshal-slapd
mkdir -p /tmp/marshal-slapd/db
slapadd -q -f "$here/slapd.conf" -l "$here/entries.ldif"
slapd -f "$here/slapd.conf" -h ldap://127.0.0.1:3389/
for _ in $(seq 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/3389) 2>/dev/null; then exit 0; fi
  sleep 0.2
done
echo "slapd did not start on 127.0.0.1:3389" >&2
exit 1
