#!/bin/bash
# Replaces the app bundle from the downloaded disk image once the running app has quit, then reopens it.
# Arguments (MacUpdater.Start): process id, disk image, bundle, version, log.
pid=$1 dmg=$2 bundle=$3 version=$4 log=$5
exec >>"$log" 2>&1
echo "Update to $version: waiting for process $pid"
while kill -0 "$pid" 2>/dev/null; do sleep 0.5; done
mount=$(mktemp -d)
if ! hdiutil attach -nobrowse -readonly -mountpoint "$mount" "$dmg"; then echo "Could not open $dmg"; open "$dmg"; exit 1; fi
app=$(find "$mount" -maxdepth 1 -name '*.app' | head -n 1)
if [ -n "$app" ] && ditto "$app" "$bundle.new" && rm -rf "$bundle" && mv "$bundle.new" "$bundle"; then
    echo "Installed $version"
else
    echo "Install failed"; rm -rf "$bundle.new"
fi
hdiutil detach "$mount" -quiet
open "$bundle"
