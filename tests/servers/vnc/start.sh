#!/usr/bin/env bash
# Serveur VNC de test : Xvnc (TigerVNC) sur l'affichage :55 (127.0.0.1:5955), mot de passe VNC zt-vnc1.
# -retro peint le fond en damier (pixels non nuls) ; -UseBlacklist=0 laisse les essais de mauvais
# mot de passe se répéter sans que l'hôte soit bloqué.
set -euo pipefail

if ! command -v Xvnc >/dev/null 2>&1 || ! command -v vncpasswd >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends \
        tigervnc-standalone-server tigervnc-tools xkb-data x11-xkb-utils
fi

port_open() { (exec 3<>/dev/tcp/127.0.0.1/5955) 2>/dev/null; }

# Déjà démarré : rien à faire.
if port_open; then
    exit 0
fi

run=/tmp/zt-vnc
mkdir -p "$run"
rm -f /tmp/.X55-lock /tmp/.X11-unix/X55
echo 'zt-vnc1' | vncpasswd -f > "$run/passwd"
chmod 600 "$run/passwd"

nohup Xvnc :55 -localhost -interface 127.0.0.1 -rfbport 5955 \
    -SecurityTypes VncAuth -rfbauth "$run/passwd" \
    -geometry 800x600 -depth 24 -retro -UseBlacklist=0 \
    > "$run/xvnc.log" 2>&1 < /dev/null &

for _ in $(seq 1 50); do
    port_open && exit 0
    sleep 0.2
done
echo "Xvnc ne répond pas sur 127.0.0.1:5955" >&2
cat "$run/xvnc.log" >&2
exit 1
