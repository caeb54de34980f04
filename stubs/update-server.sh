#!/bin/sh
# STAND-IN for the TelriDex update server: Python's own web server on this machine, serving
# stubs/update/ (version.json, and TelriDex-Setup.exe, the installer stand-in that the build puts there).
exec python3 -m http.server 8765 --bind 127.0.0.1 --directory "$(dirname "$0")/update"
