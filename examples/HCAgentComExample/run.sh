#!/usr/bin/env bash
# Runs the COM component's example under mono, against what scripts/start.sh started and the pharmacy's data (README).
# Usage: examples/HCAgentComExample/run.sh [G1PrescriptionId to take over]
# Settings: HC_CONNSTR (the pharmacy database), HC_MBO (the pharmacist's MBO), CARD_PIN (1234), CEZIH_DATA (run/cezih).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
dotnet build "$here/HCAgentComExample.csproj" -nologo -v q -o "$root/run/example" >/dev/null
mbo=${HC_MBO:-123456789}
# the pharmacy's VPN profile in the Cisco VPN Client stand-in, for the card's certificate (its MBO in CertSubjectName)
profiles=$(csharp -e 'print(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Cisco Systems\VPN Client").GetValue("InstallPath"))')Profiles
printf '[main]\nHost=pvpri.cezih.hr\nCertSubjectName=2.5.4.5=#1309%s,c=hr\n' "$(printf '%s' "$mbo" | od -An -tx1 | tr -d ' \n')" >"$profiles/Ljekarna.pcf"
cd "$root/run/example"
CEZIH_DATA=${CEZIH_DATA:-$root/run/cezih} LD_LIBRARY_PATH=$root/run/crypt32 MONO_IOMAP=all mono HCAgentComExample.exe \
	"${HC_CONNSTR:-Data Source=127.0.0.1;Initial Catalog=ljekarna;User Id=ljekarna;Password=ljekarna}" "$mbo" "${CARD_PIN:-1234}" "$@"
