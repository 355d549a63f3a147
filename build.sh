#!/usr/bin/env bash
# Builds AddTo.exe, SendTo.exe, the stand-ins and the tests into bin/, then runs the tests under mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build AlveTor.sln -c Release -nologo -v q
cc -shared -fPIC -O2 -o bin/libshell32.so stubs/shell/shell.c
cp bin/libshell32.so bin/libshlwapi.so
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/AlveTor.Tests.dll -noshadow -xml bin/tests.xml
# The closing line in the plain form: N passed, N failed
grep -o '<assembly [^>]*' bin/tests.xml | sed -E 's/.* passed="([0-9]+)" failed="([0-9]+)".*/\1 passed, \2 failed/'
