#!/usr/bin/env bash
# Builds everything and runs all tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -v q -nologo
cd tests/bin/Debug/net48
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Tests.dll -noshadow
