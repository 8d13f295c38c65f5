#!/bin/bash
# Installs what is missing, builds both programs and the tests, runs the tests under Mono
# (Xvfb for the window) and ends with the line "N passed, N failed".
set -e
cd "$(dirname "$0")/.."
scripts/install.sh
dotnet build -c Release -v q -nologo tests/Tests.csproj
RUNNER="$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
cd tests/bin/Release/net48
set +e
MONO_IOMAP=all xvfb-run -a mono "$RUNNER" Tests.dll -noshadow -parallel none -xml results.xml "$@"
CODE=$?
set -e
/usr/bin/python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("results.xml").getroot().find("assembly")
print("%s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors", 0))))
PY
exit $CODE
