#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono (in a virtual display where none is at hand).
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build TORRILIO.slnx -nologo -v q -clp:ErrorsOnly
# Mono's registry and the temp files (pool files among them) of the run go into a folder of its own,
# removed when the run ends, so the machine's registry and temp folder stay as they were.
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
export MONO_REGISTRY_PATH="$scratch/registry" TMPDIR="$scratch"
run=(mono tests/bin/xunit.console.exe tests/bin/TORRILIO.Tests.dll -parallel none -noshadow)
if [ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null; then run=(xvfb-run -a "${run[@]}"); fi
"${run[@]}"
