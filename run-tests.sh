#!/usr/bin/env bash
# Builds and runs the tests. Installs websockify and openssh-server from Debian where missing,
# starts an SFTP server on 127.0.0.1:2222 for the user that src/settings.json names, runs the
# tests in a process group of their own, then ends that group and the server.
set -u
cd "$(dirname "$0")"
if ! command -v websockify >/dev/null || [ ! -x /usr/sbin/sshd ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q websockify openssh-server || exit 1
fi
id agentlogs >/dev/null 2>&1 || useradd -m agentlogs || exit 1
echo agentlogs:agentlogs | chpasswd || exit 1

work=$(mktemp -d)
group=
cleanup() {
  [ -n "$group" ] && kill -- -"$group" 2>/dev/null
  [ -f "$work/sshd.pid" ] && kill "$(cat "$work/sshd.pid")"
  rm -rf "$work"
}
trap cleanup EXIT

ssh-keygen -q -t ed25519 -N '' -f "$work/host_key"
cat > "$work/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port 2222
HostKey $work/host_key
PidFile $work/sshd.pid
PasswordAuthentication yes
UsePAM no
Subsystem sftp internal-sftp
CONFIG
mkdir -p /run/sshd
/usr/sbin/sshd -f "$work/sshd_config" -E "$work/sshd.log" || { cat "$work/sshd.log"; exit 1; }

setsid dotnet test tests/Agent.Tests > "$work/test.log" 2>&1 &
group=$!
tail -n +1 --pid="$group" -f "$work/test.log"
wait "$group"
rc=$?
# the closing line that CI reads
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' "$work/test.log"
exit $rc
