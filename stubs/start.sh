#!/usr/bin/env bash
# Starts the demo (src/ConsoleApp1) against the stand-ins: the stand-in reader (stubs/NfcReader) under
# socat, which gives it a device node, and the stand-in ID-card cloud service (stubs/IdCloudServer).
# Usage: stubs/start.sh CARDFILE      then type close to end the demo.
# The stand-in reader watches a copy of CARDFILE; copy another card file over that copy to place
# another card (the path is printed below).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
card=${1:?usage: stubs/start.sh CARDFILE (see stubs/cards/)}
port=${IDCLOUD_PORT:-17321}
run=$(mktemp -d /tmp/nfc-demo.XXXXXX)

for project in src/ConsoleApp1 stubs/NfcReader stubs/IdCloudServer; do
  dotnet build "$root/$project" -nologo -v q -o "$run/bin" >/dev/null
done

cp "$card" "$run/card.json"
socat PTY,link="$run/hidraw",raw,echo=0 EXEC:"dotnet $run/bin/NfcReader.dll $run/card.json" 2>"$run/reader.log" &
reader=$!
dotnet "$run/bin/IdCloudServer.dll" "$port" 2>"$run/cloud.log" &
cloud=$!
trap 'kill $reader $cloud 2>/dev/null; wait 2>/dev/null; rm -rf "$run"' EXIT

echo "Card file the stand-in reader watches: $run/card.json"
echo "Place another card: cp $root/stubs/cards/OTHER.json $run/card.json"
NFC_READER_PATH="$run/hidraw" IDCLOUD_SERVER="127.0.0.1:$port" dotnet "$run/bin/ConsoleApp1.dll"
