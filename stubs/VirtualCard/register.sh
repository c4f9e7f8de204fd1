#!/usr/bin/env bash
# STAND-IN (part of the card stand-in): issues the card's key and certificate for its holder from a CA whose CN contains
# "cezih", then registers them for the user that runs this as the card's CSP does on Windows (Registration.cs). The CA is
# also trusted for Mono's chain (~/.config/.mono/new-certs/Trust/<subject hash>.0). Starting again replaces the registration.
# Mono 6.8 can't hand back some RSA keys (a padded parameter whose DER is then not minimal, about one key in sixteen): such a
# certificate comes back from the store without its key, so the card's key is issued again until Registration finds it there.
# Usage: register.sh <folder with VirtualCard.exe>   Settings: CARD_MBO (123456789), CARD_NAME (Ana Kovač)
set -euo pipefail
cd "$1"
mbo=${CARD_MBO:-123456789}
name=${CARD_NAME:-Ana Kovač}
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/C=HR/O=HZZO/CN=CEZIH Test CA cezih" 2>/dev/null
trust=$HOME/.config/.mono/new-certs/Trust
mkdir -p "$trust"
cp ca.crt "$trust/$(openssl x509 -noout -subject_hash -in ca.crt).0"
for try in $(seq 10); do
	openssl req -new -newkey rsa:2048 -nodes -keyout card.key -out card.csr -utf8 -subj "/C=HR/CN=$name cezih/serialNumber=$mbo" 2>/dev/null
	openssl x509 -req -in card.csr -CA ca.crt -CAkey ca.key -set_serial 0x5A1B2C3D4E5F60718293A4B5C6D7E8F9 -days 3650 -out card.crt 2>/dev/null
	openssl pkcs12 -export -inkey card.key -in card.crt -out card.p12 -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
	mono VirtualCard.exe register card.p12 ca.crt "$mbo" "$name" && exit 0
done
exit 1
