#!/usr/bin/env bash
# Does the PSM host's part: it mounts the app's files at /Application and its writable storage at
# /Documents (links to this checkout's Application/ and Documents/), then runs the given command.
set -e
cd "$(dirname "$0")"
mkdir -p Documents
for pair in "Application:/Application" "Documents:/Documents"; do
	src="$PWD/${pair%%:*}" dst="${pair#*:}"
	if [ -e "$dst" ] && [ ! -L "$dst" ]; then echo "$dst exists and is not a link" >&2; exit 1; fi
	ln -sfn "$src" "$dst"
done
exec "$@"
