#!/usr/bin/env bash
# Starts the program as the PSM host would: builds it if the exe is missing, then host.sh lays the
# links /Application and /Documents and runs the exe under Mono. The standard input is the device's
# input (touch, pad, quit: see the header of stubs/Sce.PlayStation.Core/Environment.cs).
set -e
cd "$(dirname "$0")"
[ -f bin/Debug/net48/SlidinBeats.exe ] || dotnet build SlidinBeats.csproj
exec bash host.sh mono bin/Debug/net48/SlidinBeats.exe
