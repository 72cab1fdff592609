#!/usr/bin/env bash
# Installs what EvleDex needs (Debian packages), builds everything and runs all tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
$SUDO apt-get update -qq
$SUDO apt-get install -y -qq mono-runtime mono-devel libgdiplus xvfb xauth make g++ pkg-config \
    libbullet-dev libavformat-dev libavcodec-dev libswscale-dev libavutil-dev libcairo2-dev >/dev/null
dotnet build EvleDex.sln -c Release -nologo -v q
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -1)
cd EvleDex.Tests/bin/Release/net48
status=0
xvfb-run -a mono "$runner" EvleDex.Tests.dll -noshadow -xml results.xml "$@" || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as E
a = E.parse('results.xml').getroot().find('assembly')
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $status
