#!/usr/bin/env bash
# bash run.sh test   installs what is missing, builds, and runs the tests
# bash run.sh start  builds and runs the program once in the folder run/, against the SQL Server
#                    stand-in, which keeps its database there (run/EVLANEX.db)
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update
    apt-get install -y mono-complete xvfb
fi
export MONO_IOMAP=all
# Windows always has this key; AppList opens it. Mono keeps LocalMachine here, in lower case.
mkdir -p /etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/uninstall
case "${1:-}" in
test)
    dotnet build stubs/SqlServer
    dotnet build tests
    xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/WindowsFormsApp2.Tests.dll -parallel none
    ;;
start)
    dotnet build stubs/SqlServer
    dotnet build src
    mkdir -p run
    dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --data run &
    server=$!
    trap 'kill $server' EXIT
    until (: </dev/tcp/127.0.0.1/1433) 2>/dev/null; do kill -0 $server; sleep 0.2; done
    cd run
    xvfb-run -a mono ../src/bin/Debug/net48/WindowsFormsApp2.exe
    ;;
*)
    echo "usage: bash run.sh test|start" >&2
    exit 2
    ;;
esac
