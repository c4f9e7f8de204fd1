#!/usr/bin/env bash
# Installs the Cisco VPN Client stand-in into the folder given (default: run/cisco in the checkout): VPNClient.exe and
# ipsecdialer (the same program), Profiles/, and in Mono's registry the values the real installer leaves
# (InstallPath ending in a separator, AllAccess\TunnelEstablished = 0).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=$(mkdir -p "${1:-$here/../../run/cisco}" && cd "${1:-$here/../../run/cisco}" && pwd)
mkdir -p "$dir/Profiles"
dotnet build "$here/CiscoVpnClient.csproj" -c Release -o "$dir/bin" -nologo -v q >/dev/null
cp "$dir/bin/VPNClient.exe" "$dir/VPNClient.exe"
cp "$dir/bin/VPNClient.exe" "$dir/ipsecdialer"
csharp -e "using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Cisco Systems\\VPN Client\")) k.SetValue(\"InstallPath\", \"$dir/\");
using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Cisco Systems\\VPN Client\\AllAccess\")) k.SetValue(\"TunnelEstablished\", 0, Microsoft.Win32.RegistryValueKind.DWord);"
echo "Cisco VPN Client stand-in: $dir/"
