# Points the library at the stand-ins and tools (source it: `source stubs/env.sh`).
GALVERIX_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export FEA_OPENSEES="$GALVERIX_ROOT/stubs/opensees/OpenSees"
export LD_LIBRARY_PATH="$GALVERIX_ROOT/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
