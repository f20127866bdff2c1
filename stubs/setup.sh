#!/usr/bin/env bash
# Stand-in setup (Debian 12, run as root, idempotent): puts on this machine what the program's jobs talk to.
#   MariaDB  127.0.0.1:3306  user program / password program (ALL PRIVILEGES ON *.* WITH GRANT OPTION), TLS on offer
#   OpenSSH  127.0.0.1:2222  user tunnel / password tunnel (password auth, TCP forwarding) for the SSH tunnel job
#   Backend  https://127.0.0.1:443  stubs/Backend, the stand-in for the program's five backend hosts, which /etc/hosts
#            maps to 127.0.0.1; their certificate is signed by a local CA added to the system's trusted certificates.
#            It also serves the CA's CRL on http://127.0.0.1:80/crl/ca.crl.
# Files: /var/lib/program-backend (CA and CRL, backend.pfx/.crt/.key, build, backend.log, backend.pid).
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=/var/lib/program-backend
NAMES="app-backend.example register-api.example auth-service.example dbmaster.example reports.example"
export DEBIAN_FRONTEND=noninteractive DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_CLI_HOME=${DOTNET_CLI_HOME:-${HOME:-/root}}

wait_for() { # wait_for WHAT SECONDS COMMAND...
  local what=$1 secs=$2; shift 2
  for ((i = 0; i < secs; i++)); do "$@" >/dev/null 2>&1 && return 0; sleep 1; done
  echo "setup.sh: $what is not ready after ${secs}s" >&2; exit 1
}
alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null && grep -qa "$2" "/proc/$(cat "$1")/cmdline"; }
port_open() { timeout 2 bash -c "</dev/tcp/127.0.0.1/$1"; }

# --- packages ---
need=()
for p in mariadb-server mariadb-client openssh-server openssl ca-certificates curl poppler-utils fonts-dejavu-core; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || need+=("$p")
done
if ((${#need[@]})); then apt-get update -qq && apt-get install -y -qq "${need[@]}" >/dev/null; fi

# --- host names and certificate ---
for h in $NAMES; do
  grep -Eq "^127\.0\.0\.1([[:space:]]+[^[:space:]]+)*[[:space:]]+${h//./\\.}([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $h" >>/etc/hosts
done
mkdir -p "$STATE"
cd "$STATE"
# The leaf names a CRL (served by the backend stand-in on http://127.0.0.1/crl/ca.crl), so clients that check
# revocation (MySqlConnector's VerifyFull) accept it.
ext=$(printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n%s' \
  "$(printf 'DNS:%s,' $NAMES)DNS:localhost,IP:127.0.0.1" "crlDistributionPoints=URI:http://127.0.0.1/crl/ca.crl")
if [ ! -f backend.pfx ] || [ "$ext" != "$(cat backend.ext 2>/dev/null)" ] || ! openssl x509 -in backend.crt -noout -checkend 86400 >/dev/null; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Backend stand-in local CA" -keyout ca.key -out ca.crt \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=app-backend.example" -keyout backend.key -out backend.csr 2>/dev/null
  echo "$ext" >backend.ext
  openssl x509 -req -in backend.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -extfile backend.ext -out backend.crt 2>/dev/null
  openssl pkcs12 -export -inkey backend.key -in backend.crt -passout pass: -out backend.pfx
  : >index.txt && echo 01 >crlnumber
  printf '[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\ncrlnumber=crlnumber\ndefault_md=sha256\ndefault_crl_days=3650\n' >ca.cnf
  openssl ca -config ca.cnf -gencrl -keyfile ca.key -cert ca.crt 2>/dev/null | openssl crl -outform DER -out ca.crl
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/program-backend-ca.crt || [ ! -e /etc/ssl/certs/program-backend-ca.pem ]; then
  cp ca.crt /usr/local/share/ca-certificates/program-backend-ca.crt
  update-ca-certificates >/dev/null
fi

# --- MariaDB ---
# The same certificate (SAN 127.0.0.1, localhost) serves MariaDB's TLS, so the program's "SSL" option verifies too.
mkdir -p /etc/mysql/program-ssl
restart=0
for f in ca.crt backend.crt backend.key; do cmp -s "$f" "/etc/mysql/program-ssl/$f" || { cp "$f" /etc/mysql/program-ssl/; restart=1; }; done
chown -R mysql:mysql /etc/mysql/program-ssl && chmod 600 /etc/mysql/program-ssl/backend.key
cnf=$(printf '%s\n' "[mysqld]" "bind-address = 127.0.0.1" "port = 3306" "log_bin_trust_function_creators = 1" \
  "ssl_ca = /etc/mysql/program-ssl/ca.crt" "ssl_cert = /etc/mysql/program-ssl/backend.crt" "ssl_key = /etc/mysql/program-ssl/backend.key")
[ "$cnf" == "$(cat /etc/mysql/mariadb.conf.d/99-program.cnf 2>/dev/null)" ] || { echo "$cnf" >/etc/mysql/mariadb.conf.d/99-program.cnf; restart=1; }
if ((restart)) && mysqladmin ping >/dev/null 2>&1; then service mariadb stop >/dev/null; fi
mysqladmin ping >/dev/null 2>&1 || setsid service mariadb start >/dev/null
wait_for "MariaDB" 60 mysqladmin ping
sql="SET GLOBAL log_bin_trust_function_creators = 1;"
for host in '%' localhost 127.0.0.1; do
  sql+="CREATE USER IF NOT EXISTS 'program'@'$host' IDENTIFIED BY 'program'; ALTER USER 'program'@'$host' IDENTIFIED BY 'program';"
  sql+="GRANT ALL PRIVILEGES ON *.* TO 'program'@'$host' WITH GRANT OPTION;"
done
mariadb -uroot -e "$sql FLUSH PRIVILEGES;"

# --- OpenSSH on 2222 ---
id tunnel >/dev/null 2>&1 || useradd -m -s /bin/bash tunnel
echo 'tunnel:tunnel' | chpasswd
ssh-keygen -A >/dev/null
mkdir -p /run/sshd
conf=/etc/ssh/sshd_config_program
new=$(printf '%s\n' "Port 2222" "ListenAddress 127.0.0.1" "PidFile /run/sshd-program.pid" "PasswordAuthentication yes" \
  "KbdInteractiveAuthentication no" "UsePAM yes" "AllowTcpForwarding yes" "PermitRootLogin no" "AllowUsers tunnel" \
  "Subsystem sftp internal-sftp")
if [ "$new" != "$(cat $conf 2>/dev/null)" ] || ! alive /run/sshd-program.pid sshd; then
  echo "$new" >$conf
  alive /run/sshd-program.pid sshd && kill "$(cat /run/sshd-program.pid)" && sleep 1
  /usr/sbin/sshd -f $conf
fi
wait_for "sshd on 2222" 30 port_open 2222

# --- backend stand-in on 443 ---
dotnet build "$HERE/Backend/Backend.csproj" -c Release -o "$STATE/bin" -nologo -v q >"$STATE/build.log" 2>&1 || { cat "$STATE/build.log" >&2; exit 1; }
build=$(cat "$STATE/bin/Backend.dll" backend.pfx ca.crl | sha256sum | cut -d' ' -f1)
if ! alive backend.pid Backend.dll || [ "$build" != "$(cat backend.build 2>/dev/null)" ] || ! curl -fsS https://app-backend.example/ >/dev/null 2>&1; then
  if alive backend.pid Backend.dll; then kill "$(cat backend.pid)"; wait_for "old backend to stop" 15 bash -c '! timeout 1 bash -c "</dev/tcp/127.0.0.1/443"'; fi
  setsid nohup dotnet "$STATE/bin/Backend.dll" --cert="$STATE/backend.pfx" --crl="$STATE/ca.crl" >"$STATE/backend.log" 2>&1 </dev/null &
  echo $! >backend.pid
  echo "$build" >backend.build
fi
wait_for "backend stand-in (log: $STATE/backend.log)" 60 curl -fsS https://app-backend.example/
echo "setup.sh: MariaDB 127.0.0.1:3306 (program/program), sshd 127.0.0.1:2222 (tunnel/tunnel), backend https://127.0.0.1:443 ready"
