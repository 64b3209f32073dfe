#!/usr/bin/env bash
# Seeds Mono's registry and a server share in DIR for the workstation client service (see seed.cs).
# Usage: MONO_IOMAP=all bash DrarotroAutoUpdateClientService/seed.sh DIR PORT
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
bin="$here/src/bin/Debug/net48"
mkdir -p "$1"
export AUC_DIR="$(cd "$1" && pwd)" AUC_PORT="$2" AUC_SETUP="$here/../stubs/Setup/bin/Debug/net48/setup.exe"
mcs -nologo -out:"$AUC_DIR/seed.exe" -r:"$bin/Drarotro.Hesiod.Core.dll" -r:"$bin/Drarotro.AutoUpdate.Core.dll" -r:"$bin/Drarotro.AutoUpdateClient.Core.dll" "$here/seed.cs"
MONO_PATH="$bin" mono "$AUC_DIR/seed.exe"
