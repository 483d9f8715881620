#!/usr/bin/env bash
# Builds FQPremiumSetup and starts it with Mono against the stand-ins in stubs/: the MetaTrader 5
# data folder and the registry are copied into a fresh folder first, so that installs, device keys
# and Mono's registry write there and never into the checkout. Given the folder of an earlier run,
# it starts again on that one, as it was left.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/src" -c Release -nologo -v q
run=${1:-$(mktemp -d)}
if [ ! -d "$run/config" ]; then
  cp -r "$here/stubs/terminal" "$run/config"
  cp -r "$here/stubs/registry" "$run/registry"
fi
echo "Run folder: $run (application data in config/)"
XDG_CONFIG_HOME="$run/config" MONO_REGISTRY_PATH="$run/registry" MONO_IOMAP=all exec mono "$here/src/bin/Release/net48/FQPremiumSetup.exe"
