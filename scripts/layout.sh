#!/bin/bash
# Lays out the working folder the server runs in (the relative paths of App.config point into it):
# the imaging program's stand-in and option files (NGOPTMAN_DIR=DIR/sidexis), its data folder with
# the station's SlidaConfiguration.xml and the order mailslot, and the volume tools.
# Usage: layout.sh DIR   (the imaging program's version 4.2). Existing files stay.
set -e
DIR=$(mkdir -p "$1" && cd "$1" && pwd)
STUBS=$(cd "$(dirname "$0")/../stubs" && pwd)
STATION="$DIR/pdata/Configuration/StationSpecific/$(hostname | cut -d. -f1)"
mkdir -p "$DIR/config" "$DIR/sidexis" "$DIR/pdata/mailslot" "$STATION"
cp "$STUBS/sidexis/Sidexis.exe" "$DIR/sidexis/"
ln -sfn "$STUBS/volumetools" "$DIR/tools"
touch "$DIR/pdata/mailslot/ToSidexis.sdx"
[ -f "$DIR/sidexis/options.ini" ] || printf '[Options]\nDBDataPath=%s\nSidexisInfo=<SidexisInfo prettyversion="4.2"/>\n' "$DIR/pdata" > "$DIR/sidexis/options.ini"
[ -f "$DIR/sidexis/sifiledb.ini" ] || printf '[FromStation0]\nFile=%s\n' "$DIR/pdata/mailslot/ToSidexis.sdx" > "$DIR/sidexis/sifiledb.ini"
[ -f "$DIR/sidexis/Sidexis.ini" ] || printf '[Install]\nReg=SX-4711-0815\n' > "$DIR/sidexis/Sidexis.ini"
[ -f "$STATION/SlidaConfiguration.xml" ] || printf '<SlidaConfiguration>\n  <MailboxFile>%s</MailboxFile>\n</SlidaConfiguration>\n' "$DIR/pdata/mailslot/ToSidexis.sdx" > "$STATION/SlidaConfiguration.xml"
exit 0
