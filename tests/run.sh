#!/usr/bin/env bash
# Builds everything and runs the tests under Mono; closes with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build tests/VelreRa.Tests.csproj -nologo -v q || exit 1
export MONO_IOMAP=all
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net472*' | head -1)"
cd tests/bin/Debug/net48
mono "$runner" VelreRa.Tests.dll -xml results.xml "$@"
rc=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("results.xml").getroot().find("assembly")
print(f"{a.get('passed')} passed, {a.get('failed')} failed" + (f", {a.get('skipped')} skipped" if a.get('skipped') != '0' else ''))
PY
exit $rc
