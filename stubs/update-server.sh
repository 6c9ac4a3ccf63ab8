#!/usr/bin/env bash
# Stand-in for the agent's update server: packs the built EvraLio.exe, the DLLs beside it and the stand-in
# FenbeRexAgentUpgradeEngine.dll into agent/download/Update.zip and serves that folder on 127.0.0.1:8080.
set -e
cd "$(dirname "$0")/.."
root=$(mktemp -d)
pkg=$(mktemp -d)
mkdir -p "$root/agent/download"
cp src/bin/Debug/net48/*.exe src/bin/Debug/net48/*.config src/bin/Debug/net48/*.dll \
   stubs/FenbeRexAgentUpgradeEngine/bin/Debug/net48/FenbeRexAgentUpgradeEngine.dll "$pkg"
(cd "$pkg" && python3 -m zipfile -c "$root/agent/download/Update.zip" *)
exec python3 -m http.server 8080 --bind 127.0.0.1 --directory "$root"
