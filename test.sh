#!/usr/bin/env bash
# Builds the launcher and its tests, then runs every test with xunit's console runner under Mono,
# inside a virtual X display (Windows Forms needs one). No shadow copy: SysaZa.exe must find the
# libuser32.so beside it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/SysaZa.Tests/SysaZa.Tests.csproj -c Release
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/SysaZa.Tests/bin/Release/net48/SysaZa.Tests.dll -noshadow "$@"
