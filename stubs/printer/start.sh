#!/usr/bin/env bash
# Stand-in for the Brother QL-720NW label printer: a CUPS queue "Brother_QL-720NW" with the PPD
# beside this script and a file: device. Printed PostScript lands in /tmp/Brother_QL-720NW.ps,
# finished jobs show in `lpstat -W completed -o Brother_QL-720NW`. Safe to run again.
set -e
here=$(cd "$(dirname "$0")" && pwd)

# file:-Geräte erlauben
if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf; then
    echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
    pkill -x cupsd || true
    while pgrep -x -r R,S,D,T cupsd > /dev/null; do sleep 0.2; done
fi

# cupsd starten, wenn er nicht läuft (kein Init-System); ein beendeter cupsd, den
# noch niemand abgeholt hat (Zombie, Zustand Z), zählt nicht
if ! pgrep -x -r R,S,D,T cupsd > /dev/null; then
    cupsd
fi
for i in $(seq 1 30); do
    lpstat -r 2>/dev/null | grep -q "scheduler is running" && break
    sleep 1
done

lpadmin -p Brother_QL-720NW -E -v file:///tmp/Brother_QL-720NW.ps -P "$here/Brother_QL-720NW.ppd"
