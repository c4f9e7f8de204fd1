#!/usr/bin/env bash
# Builds and runs the tests on a clean checkout: starts the web service with its stand-ins (scripts/start.sh, which installs
# what it needs from Debian), then runs the xunit tests under Mono.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/scripts/start.sh"
export CEZIH_DATA=${CEZIH_DATA:-$root/run/cezih}
export LD_LIBRARY_PATH=$root/run/crypt32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
MONO_IOMAP=all dotnet test "$root/tests/HCWebService.Tests/HCWebService.Tests.csproj" -nologo
