#!/usr/bin/env bash
# Lays out LHService's install tree in RUN_DIR and runs the service there under mono-service in
# the foreground until it is stopped (Ctrl-C or SIGTERM runs OnStop). Further words go to OnStart:
#   LHService/start-service.sh RUN_DIR [--unstartLHClient]
# Why the tree has this shape: mono-service makes the working folder RUN_DIR/LHService the
# service's ApplicationBase, with no trailing separator, so ApplicationBase + @"..\PhyDev\..."
# names RUN_DIR/LHService..\PhyDev\...: the folder "LHService.." stands where Windows has the
# service folder's parent, and @"..\..\config.ini", the log and LHClient.exe land in RUN_DIR.
# vspdCmd64.exe, started through a path with backslashes, takes RUN_DIR as its ApplicationBase
# and logs into RUN_DIR/log too. Mono enters vsbsetup's working folder with its trailing backslash,
# hence the links "NT6x64\" and "NT5x64\". An existing config.ini is kept.
set -e
src=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$1"
root=$(cd "$1" && pwd)
shift
base="$root/LHService.."
mkdir -p "$root/LHService" "$base/PhyDev/x64" "$base/vspd/vspdCmd"
cp -r "$src/LHService/bin/Debug/net48/." "$root/LHService/"
[ -f "$root/config.ini" ] || cp "$src/LHService/config.ini" "$root/"
cp "$src/stubs/LHClient.exe" "$root/"
cp "$src/stubs/devcon.exe" "$base/PhyDev/x64/"
cp "$src/vspdCmd64/bin/Debug/net48/vspdCmd64.exe" "$src/stubs/bin/vspdctl64.dll" "$base/vspd/vspdCmd/"
for nt in NT6x64 NT5x64; do
    mkdir -p "$base/vspd/$nt"
    cp "$src/stubs/vsbsetup.exe" "$base/vspd/$nt/"
    ln -sfn "$nt" "$base/vspd/$nt\\"
done
# The stand-ins of stubs/ keep their state in RUN_DIR; vspdCmd64 finds the driver's stand-in on
# LD_LIBRARY_PATH.
export MONO_IOMAP=all STANDIN_DIR="$root" VSPD_PAIRS="$root/vspd_pairs.txt" LD_LIBRARY_PATH="$base/vspd/vspdCmd"
cd "$root/LHService"
exec mono /usr/lib/mono/4.5/mono-service.exe -l:"$root/LHService.lock" LHService.exe "$@"
