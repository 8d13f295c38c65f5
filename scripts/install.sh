#!/bin/bash
# Installs what the build, the tests and the start need on a fresh Debian machine.
set -e
PACKAGES="mono-complete libgdiplus xvfb xauth python3-pil curl gcc libc6-dev"
missing=$(for p in $PACKAGES; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
command -v dotnet >/dev/null || { echo "the dotnet SDK is needed"; exit 1; }
