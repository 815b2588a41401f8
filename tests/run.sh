#!/usr/bin/env bash
# Builds the launcher and runs its jobs; needs an X display (xvfb-run -a bash tests/run.sh).
set -u
cd "$(dirname "$0")/.."
work=$(mktemp -d)
dotnet build src -nologo -v q > "$work/build.log" || { cat "$work/build.log"; exit 1; }

launch() {
  mkdir "$work/t1"
  TMPDIR=$work/t1 timeout 60 mono src/bin/Debug/net48/SetupLauncher.exe > "$work/launch.out" 2>&1 || return 1
  grep -qx "Répertoire de travail : $work/t1/RenreliaComptaSetup-0.4.4" "$work/launch.out" &&
    grep -qx "PORTABLE_EXECUTABLE_DIR : $PWD/src/bin/Debug/net48" "$work/launch.out" &&
    [ ! -e "$work/t1/RenreliaComptaSetup-0.4.4" ]
}

refuse() {
  python3 - "$work/evil.zip" <<'PY'
import sys, zipfile
with zipfile.ZipFile(sys.argv[1], 'w') as z:
    z.writestr('dossier/', '')
    z.writestr('dossier/fichier.txt', 'contenu')
    z.writestr('../evil.txt', 'x')
PY
  dotnet build src -nologo -v q -p:Payload="$work/evil.zip" -o "$work/refuse" > "$work/build.log" || return 1
  mkdir "$work/t2"
  TMPDIR=$work/t2 timeout 60 mono "$work/refuse/SetupLauncher.exe" > "$work/refuse.out" 2>&1 &
  xdotool key --window "$(timeout 30 xdotool search --sync --name '^Renrelia Compta$' | head -1)" Return
  wait $!
  [ $? = 1 ] && [ -f "$work/t2/RenreliaComptaSetup-0.4.4/dossier/fichier.txt" ] &&
    [ ! -e "$work/t2/evil.txt" ] && ! grep -q PORTABLE_EXECUTABLE_DIR "$work/refuse.out"
}

passed=0 failed=0
for job in launch refuse; do
  if $job; then passed=$((passed + 1)); else echo "FAIL: $job"; failed=$((failed + 1)); fi
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
