#!/usr/bin/env bash
# Serveur SSH/SFTP de test : OpenSSH (Debian) sur 127.0.0.1:2222, avec sa propre configuration et
# ses propres clés d'hôte sous /tmp/zt-sshd. Compte zttest / zt-Test-pass1 ; mot de passe,
# keyboard-interactive (PAM) et clé publique acceptés : un test ajoute sa clé publique à
# /tmp/zt-sshd/authorized_keys (ou à ~zttest/.ssh/authorized_keys).
set -euo pipefail

if ! command -v /usr/sbin/sshd >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends openssh-server
fi

id zttest >/dev/null 2>&1 || useradd -m -s /bin/bash zttest; echo 'zttest:zt-Test-pass1' | chpasswd

port_open() { (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null; }

# Déjà démarré : rien à faire.
if port_open; then
    exit 0
fi

run=/tmp/zt-sshd
mkdir -p "$run" /run/sshd
touch "$run/authorized_keys"
[ -f "$run/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$run/host_ed25519"
cat > "$run/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 2222
HostKey $run/host_ed25519
PidFile $run/sshd.pid
AllowUsers zttest
PasswordAuthentication yes
PubkeyAuthentication yes
AuthorizedKeysFile .ssh/authorized_keys $run/authorized_keys
KbdInteractiveAuthentication yes
UsePAM yes
StrictModes no
Subsystem sftp internal-sftp
CONF

/usr/sbin/sshd -f "$run/sshd_config" -E "$run/sshd.log"

for _ in $(seq 1 50); do
    port_open && exit 0
    sleep 0.2
done
echo "sshd ne répond pas sur 127.0.0.1:2222" >&2
cat "$run/sshd.log" >&2
exit 1
