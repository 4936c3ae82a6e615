#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono (in a virtual display where none is at hand).
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build TORRILIO.slnx -nologo -v q -clp:ErrorsOnly
run=(mono tests/bin/xunit.console.exe tests/bin/TORRILIO.Tests.dll -parallel none -noshadow)
if [ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null; then run=(xvfb-run -a "${run[@]}"); fi
"${run[@]}"
