#!/usr/bin/env bash
# Starts the web service with its stand-ins, from a clean checkout: installs the Debian packages, builds, starts PostgreSQL with
# the pharmacy database, pcscd with the virtual readers and the card stand-in, installs the Cisco VPN Client stand-in, and serves
# the web service (/) and the HZZO stand-in (/osiginfo-2, and at HZZO's address over TLS) through fastcgi-mono-server4 and
# nginx on 127.0.0.1. It registers the card's certificate for this user and adds servis.hzzo-net.hr to /etc/hosts.
# Settings: HC_PORT (8080), CARD_PIN (the card's PIN, 1234), CARD_MBO and CARD_NAME (its holder, 123456789 and Ana Kovač),
# CEZIH_DATA (CEZIH's data for the HCAgent stand-in, run/cezih).
# scripts/stop.sh stops it.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/run
port=${HC_PORT:-8080}
export CEZIH_DATA=${CEZIH_DATA:-$run/cezih}
mkdir -p "$run/nginx" "$CEZIH_DATA"

need=()
for p in mono-complete mono-fastcgi-server4 nginx-light postgresql pcscd libpcsclite1 vsmartcard-vpcd openssl gcc tzdata; do
	dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

dotnet build "$root/HCWebService.csproj" -nologo -v q
dotnet build "$root/stubs/VirtualCard/VirtualCard.csproj" -nologo -v q -o "$run/card" >/dev/null
mkdir -p "$run/crypt32"
gcc -shared -fPIC -o "$run/crypt32/libcrypt32.so" "$root/stubs/crypt32/crypt32.c"
export LD_LIBRARY_PATH=$run/crypt32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}

bash "$root/stubs/SqlServer/start.sh"
bash "$root/stubs/CiscoVpnClient/install.sh"

# the smart-card reader and the card in "Virtual PCD 00 00", its certificate registered for this user
bash "$root/stubs/VirtualCard/register.sh" "$run/card"
pgrep -x pcscd >/dev/null || { setsid pcscd --foreground >"$run/pcscd.log" 2>&1 & }
pkill -f "card/VirtualCard.exe" || true
setsid mono "$run/card/VirtualCard.exe" "${CARD_PIN:-1234}" 35963 >"$run/card.log" 2>&1 &
for i in $(seq 30); do grep -q "u čitaču" "$run/card.log" && break; sleep 1; done

# the host (one that an earlier start left running, from this checkout or another, goes first)
pkill -f "fastcgi-mono-server4.* /applications=" || true
pkill -f "nginx -c .*/run/nginx/nginx.conf" || true
sleep 1
MONO_IOMAP=all setsid fastcgi-mono-server4 /applications=/:"$root/web",/osiginfo-2:"$root/stubs/hzzo" \
	/socket=tcp:127.0.0.1:$((port + 1)) >"$run/fastcgi.log" 2>&1 &
# HZZO at the address the code names (https://servis.hzzo-net.hr/osiginfo-2 and :8446): this machine, over TLS
grep -q " servis.hzzo-net.hr$" /etc/hosts || echo "127.0.0.1 servis.hzzo-net.hr" >>/etc/hosts
[ -f "$run/nginx/hzzo.crt" ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout "$run/nginx/hzzo.key" -out "$run/nginx/hzzo.crt" \
	-days 3650 -subj "/CN=servis.hzzo-net.hr" -addext "subjectAltName=DNS:servis.hzzo-net.hr" 2>/dev/null
# the code checks HZZO's server certificate: Mono trusts this one (~/.config/.mono/new-certs/Trust/<subject hash>.0)
mkdir -p "$HOME/.config/.mono/new-certs/Trust"
cp "$run/nginx/hzzo.crt" "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -noout -subject_hash -in "$run/nginx/hzzo.crt").0"
cat >"$run/nginx/nginx.conf" <<CONF
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
	access_log $run/nginx/access.log;
	client_body_temp_path $run/nginx;
	fastcgi_temp_path $run/nginx;
	server {
		listen 127.0.0.1:$port;
		root $root/web;
		location / {
			fastcgi_pass 127.0.0.1:$((port + 1));
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
		}
	}
	server {
		listen 127.0.0.1:443 ssl;
		listen 127.0.0.1:8446 ssl;
		ssl_certificate $run/nginx/hzzo.crt;
		ssl_certificate_key $run/nginx/hzzo.key;
		location = /osiginfo-2 {
			fastcgi_pass 127.0.0.1:$((port + 1));
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME $root/stubs/hzzo/osiginfo.asmx;
			fastcgi_param SCRIPT_NAME /osiginfo-2/osiginfo.asmx;
			fastcgi_param DOCUMENT_URI /osiginfo-2/osiginfo.asmx;
			fastcgi_param REQUEST_URI /osiginfo-2/osiginfo.asmx;
			fastcgi_param PATH_INFO "";
		}
	}
}
CONF
nginx -c "$run/nginx/nginx.conf"
for i in $(seq 60); do curl -fs "http://127.0.0.1:$port/HCWebService.asmx?wsdl" >/dev/null && break; sleep 1; done
echo "HCWebService: http://127.0.0.1:$port/HCWebService.asmx"
echo "HZZO osiginfo stand-in: http://127.0.0.1:$port/osiginfo-2/osiginfo.asmx, https://servis.hzzo-net.hr[:8446]/osiginfo-2"
