#!/usr/bin/env bash
# Starts the stand-ins for the update jobs, as root: builds the installer stand-in into
# stubs/site/downloads, writes the update manifest for it, points nordatia.example at this
# machine with a certificate of its own, and serves stubs/site as that website until stopped.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
site="$here/site"; downloads="$site/downloads"
mkdir -p "$downloads"
dotnet build "$here/Installer" -c Release -o "$here/Installer/out" -nologo -v q
setup="$downloads/TalkBible-Setup-1.1.exe"
cp "$here/Installer/out/TalkBible-Setup.exe" "$setup"
cat > "$downloads/talkbible-update.json" <<JSON
{
  "version": "1.1",
  "url": "https://nordatia.example/downloads/TalkBible-Setup-1.1.exe",
  "sha256": "$(sha256sum "$setup" | cut -d' ' -f1)",
  "size": $(stat -c %s "$setup"),
  "released": "$(date +%F)",
  "headline": "TalkBible 1.1 reads faster",
  "notes": ["Searches are quicker.", "The Passage box keeps its place."]
}
JSON

grep -q " nordatia.example" /etc/hosts || echo "127.0.0.1 nordatia.example www.nordatia.example" >> /etc/hosts
# The certificate is made once and kept: Mono's store, which update-ca-certificates fills, keeps
# the first certificate it was given for a name.
crt=/usr/local/share/ca-certificates/nordatia-example.crt key=/etc/ssl/private/nordatia-example.key
if [ ! -s "$crt" ] || [ ! -s "$key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=nordatia.example \
    -addext "subjectAltName=DNS:nordatia.example,DNS:www.nordatia.example" -keyout "$key" -out "$crt" 2>/dev/null
  update-ca-certificates >/dev/null 2>&1
fi
exec python3 "$here/website.py" "$site" "$crt" "$key"
