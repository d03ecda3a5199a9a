#!/usr/bin/env bash
# Starts the servers that the tests and the examples use, on 127.0.0.1 only: vsftpd with TLS required
# (port FTPS_PORT, default 2121; passive ports 40000-40100) and OpenSSH's sshd (port SSH_PORT, default 2222).
# Both let in the local user rrtest (password rr-secret; sshd also takes the key SERVERS_DIR/client_key).
# Installs them from Debian's packages when missing; a server already listening is left as it is.
set -euo pipefail
FTPS_PORT=${FTPS_PORT:-2121}
SSH_PORT=${SSH_PORT:-2222}
DIR=${SERVERS_DIR:-/tmp/rentarel-servers}
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if [ ! -x /usr/sbin/vsftpd ] || [ ! -x /usr/sbin/sshd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq vsftpd openssh-server openssl >/dev/null
fi
mkdir -p "$DIR" /run/sshd /var/run/vsftpd/empty
id rrtest >/dev/null 2>&1 || useradd -m -s /bin/bash rrtest
echo 'rrtest:rr-secret' | chpasswd

if [ ! -f "$DIR/ftps.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1 \
    -keyout "$DIR/ftps.key" -out "$DIR/ftps.pem" 2>/dev/null
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=rrtest -keyout "$DIR/client.key" -out "$DIR/client.crt" 2>/dev/null
  cat "$DIR/client.crt" "$DIR/client.key" > "$DIR/client.pem"
  ssh-keygen -q -t ed25519 -N '' -f "$DIR/ssh_host_ed25519_key"
  ssh-keygen -q -t ed25519 -N '' -f "$DIR/client_key"
  cp "$DIR/client_key.pub" "$DIR/authorized_keys"
fi

if ! listening "$FTPS_PORT"; then
  cat > "$DIR/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=$FTPS_PORT
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pam_service_name=vsftpd
seccomp_sandbox=NO
secure_chroot_dir=/var/run/vsftpd/empty
ssl_enable=YES
force_local_logins_ssl=YES
force_local_data_ssl=YES
ssl_tlsv1=YES
require_ssl_reuse=NO
rsa_cert_file=$DIR/ftps.pem
rsa_private_key_file=$DIR/ftps.key
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=40000
pasv_max_port=40100
CONF
  /usr/sbin/vsftpd "$DIR/vsftpd.conf"
fi

if ! listening "$SSH_PORT"; then
  cat > "$DIR/sshd_config" <<CONF
Port $SSH_PORT
ListenAddress 127.0.0.1
HostKey $DIR/ssh_host_ed25519_key
PidFile $DIR/sshd.pid
AuthorizedKeysFile $DIR/authorized_keys
StrictModes no
PasswordAuthentication yes
KbdInteractiveAuthentication yes
PubkeyAuthentication yes
UsePAM yes
CONF
  /usr/sbin/sshd -f "$DIR/sshd_config"
fi

for port in "$FTPS_PORT" "$SSH_PORT"; do
  for _ in $(seq 50); do listening "$port" && break; sleep 0.1; done
  listening "$port" || { echo "no server on 127.0.0.1:$port" >&2; exit 1; }
done
