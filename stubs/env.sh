# Points the library at the stand-ins and tools (source it: `source stubs/env.sh`).
GALVERIX_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
