#!/bin/bash
# Builds everything (domain, app, stand-ins, tests) and runs the tests under mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/SpaceElevator.Tests.csproj -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed "s/^global-packages: //")
mono "${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/SpaceElevator.Tests.dll -noappdomain "$@"
