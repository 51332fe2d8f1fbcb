#!/usr/bin/env bash
# bash run.sh test   installs what is missing, builds, and runs the tests
# bash run.sh start  builds and runs the program once in the folder run/
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update
    apt-get install -y mono-complete xvfb
fi
export MONO_IOMAP=all
case "${1:-}" in
test)
    dotnet build tests
    xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/WindowsFormsApp2.Tests.dll -parallel none
    ;;
start)
    dotnet build src
    # Windows always has this key; AppList opens it. Mono keeps LocalMachine here, in lower case.
    mkdir -p /etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/uninstall
    mkdir -p run
    cd run
    xvfb-run -a mono ../src/bin/Debug/net48/WindowsFormsApp2.exe
    ;;
*)
    echo "usage: bash run.sh test|start" >&2
    exit 2
    ;;
esac
