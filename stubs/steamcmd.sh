#!/usr/bin/env bash
# Stand-in for Valve's SteamCMD (not part of GameCore): the node runs it through Node:SteamCmdPath.
# Takes +force_install_dir <dir> and +app_update <id> [validate]; other commands are accepted and ignored.
# Creates the folder and steamapps/appmanifest_<id>.acf with a buildid, prints progress and a success line.
dir=""; app=""
while [ $# -gt 0 ]; do
  case "$1" in
    +force_install_dir) dir="$2"; shift ;;
    +app_update) app="$2"; shift ;;
  esac
  shift
done
echo "Redirecting stderr to '$HOME/Steam/logs/stderr.txt'"
[ -n "$app" ] || { echo "Steam Console Client (stand-in): nothing to do"; exit 0; }
[ -n "$dir" ] || { echo "ERROR! Failed to install app '$app' (Missing install dir)"; exit 8; }
mkdir -p "$dir/steamapps" || exit 8
for p in 10 45 80 100; do
  echo " Update state (0x61) downloading, progress: $p.00 ($((p * 10)) / 1000)"
done
buildid="${STEAMCMD_BUILDID:-$(date +%s)}"
cat > "$dir/steamapps/appmanifest_$app.acf" <<ACF
"AppState"
{
	"appid"		"$app"
	"installdir"		"$(basename "$dir")"
	"buildid"		"$buildid"
}
ACF
echo "Success! App '$app' fully installed."
