#!/usr/bin/env bash
# Seeds Mono's registry and DIR for a whole update pass of the auto-update server service (see seed.cs).
# Usage: MONO_IOMAP=all bash DrarotroAutoUpdateService/seed.sh DIR SERVICE_PORT
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
bin="$here/src/bin/Debug/net48"
mkdir -p "$1"
export AU_DIR="$(cd "$1" && pwd)" AU_PORT="$2" AU_STUBS="$here/../stubs"
mcs -nologo -out:"$AU_DIR/seed.exe" -r:System.IO.Compression.dll -r:System.IO.Compression.FileSystem.dll \
  -r:"$bin/Drarotro.Hesiod.Core.dll" -r:"$bin/Drarotro.AutoUpdate.Core.dll" "$here/seed.cs"
MONO_PATH="$bin" mono "$AU_DIR/seed.exe"
