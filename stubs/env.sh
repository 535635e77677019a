# Points the library at the stand-ins and tools (source it: `source stubs/env.sh`).
GALVERIX_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export FEA_OPENSEES="$GALVERIX_ROOT/stubs/opensees/OpenSees"
export LD_LIBRARY_PATH="$GALVERIX_ROOT/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export FEA_OPENFAST="$GALVERIX_ROOT/stubs/openfast"
export FEA_NEMOH="$GALVERIX_ROOT/stubs/nemoh"
export FEA_GMSH=/usr/bin/gmsh
export FEA_PYTHON=/usr/bin/python3
export PYTHONPATH="$GALVERIX_ROOT/stubs/capytaine${PYTHONPATH:+:$PYTHONPATH}"
export PYTHONDONTWRITEBYTECODE=1
