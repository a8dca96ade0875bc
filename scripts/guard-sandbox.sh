#!/usr/bin/env bash
# Runs a command as root in new mount and PID namespaces whose / is a throwaway folder on disk, so
# that the ransomware guard can be started there (README, "Agent service"):
#   scripts/guard-sandbox.sh <sandbox-dir> <command...>
# <sandbox-dir>/root becomes /, <sandbox-dir>/tmp is /tmp and <sandbox-dir>/data is /usr/share/AlriVio:
# the only writable fixed drives inside. /usr, /etc, /lib*, /bin, /sbin, dotnet and this repo (at its
# own path) are bound read-only, /dev is bound, /proc is the new PID namespace's own, so no process
# outside can be seen or signalled. kill -9 of this script's process ends everything inside.
set -euo pipefail
SB=$(realpath -m "$1"); shift
REPO=$(realpath "$(dirname "$0")/..")
DOTNET=$(dirname "$(readlink -f "$(command -v dotnet)")")
mkdir -p "$SB/root" "$SB/tmp" "$SB/data" /usr/share/AlriVio
chmod 1777 "$SB/tmp"
exec unshare -m -p -f --kill-child --mount-proc env SB="$SB" REPO="$REPO" DOTNET="$DOTNET" bash -euo pipefail -c '
R=$SB/root
mount --make-rprivate /
mount --bind "$R" "$R"
ro() { mkdir -p "$R$1"; mount --bind "$1" "$R$1"; mount -o remount,bind,ro "$R$1"; }
for d in /usr /etc "$DOTNET" "$REPO"; do ro "$d"; done
for d in /lib /lib32 /lib64 /libx32 /bin /sbin; do
  if [ -L $d ]; then ln -sfn "$(readlink $d)" "$R$d"; elif [ -d $d ]; then ro $d; fi
done
mkdir -p "$R/proc" "$R/dev" "$R/tmp" "$R/oldroot"
mount --rbind /dev "$R/dev"
mount --bind "$SB/tmp" "$R/tmp"
mount --bind "$SB/data" "$R/usr/share/AlriVio"
mount -t proc proc "$R/proc"
cd "$R"; pivot_root . oldroot; umount -l /oldroot; rmdir /oldroot; cd "$REPO"
export HOME=/tmp DOTNET_CLI_HOME=/tmp TMPDIR=/tmp
exec "$@"
' bash "$@"
