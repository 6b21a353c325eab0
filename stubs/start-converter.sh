#!/usr/bin/env bash
# Starts the office-to-PDF converter stand-in (stubs/converter.py) in the background on
# 127.0.0.1:58090, the port that PreviewFileConvertServiceUrl names, unless it already answers.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
PORT="${1:-58090}"
answers() { python3 -c "import socket,sys; s=socket.socket(); s.settimeout(0.5); sys.exit(s.connect_ex(('127.0.0.1', $PORT)))"; }
if ! answers; then
  nohup python3 "$ROOT/stubs/converter.py" "$PORT" >/tmp/converter-$PORT.log 2>&1 &
  for _ in $(seq 50); do answers && break; sleep 0.1; done
fi
answers && echo "converter ready on 127.0.0.1:$PORT"
