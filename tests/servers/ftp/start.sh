#!/usr/bin/env bash
# Serveurs FTP de test (vsftpd) : FTP simple sur 127.0.0.1:2121 et FTPS explicite (AUTH TLS)
# sur 127.0.0.1:2990, certificat auto-signé généré ici ; compte local zttest / zt-Test-pass1.
set -euo pipefail

if [ ! -x /usr/sbin/vsftpd ]; then
    apt-get update -qq
    # Sans policy-rc.d, l'installation démarrerait le vsftpd par défaut (port 21, toutes interfaces).
    created_policy=
    if [ ! -e /usr/sbin/policy-rc.d ]; then
        printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d
        chmod +x /usr/sbin/policy-rc.d
        created_policy=1
    fi
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends vsftpd openssl
    if [ -n "$created_policy" ]; then rm -f /usr/sbin/policy-rc.d; fi
fi

id zttest >/dev/null 2>&1 || useradd -m -s /bin/bash zttest; echo 'zttest:zt-Test-pass1' | chpasswd

port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }

run=/tmp/zt-ftp
mkdir -p "$run" /var/run/vsftpd/empty

if [ ! -f "$run/server.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
        -keyout "$run/server.key" -out "$run/server.pem" 2>/dev/null
    chmod 600 "$run/server.key"
fi

# $1 : port, $2 : plage passive (min), $3 : plage passive (max), $4 : lignes supplémentaires.
start_vsftpd() {
    port_open "$1" && return 0
    cat > "$run/vsftpd-$1.conf" <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$1
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
chroot_local_user=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=$2
pasv_max_port=$3
seccomp_sandbox=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
xferlog_enable=YES
vsftpd_log_file=$run/vsftpd-$1.log
$4
CONF
    /usr/sbin/vsftpd "$run/vsftpd-$1.conf"
}

start_vsftpd 2121 30000 30100 ""
start_vsftpd 2990 30101 30200 "ssl_enable=YES
rsa_cert_file=$run/server.pem
rsa_private_key_file=$run/server.key
force_local_logins_ssl=YES
force_local_data_ssl=YES
require_ssl_reuse=NO"

for _ in $(seq 1 50); do
    port_open 2121 && port_open 2990 && exit 0
    sleep 0.2
done
echo "vsftpd ne répond pas sur 127.0.0.1:2121 / 2990" >&2
exit 1
