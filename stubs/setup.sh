#!/usr/bin/env bash
# Installs what the tests run beside the .NET SDK and builds the stand-ins under stubs/
# (see README, "Stand-ins"). Safe to run again.
set -euo pipefail
cd "$(dirname "$0")/.."
