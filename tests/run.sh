#!/usr/bin/env bash
# Builds the launcher and runs its tests; needs an X display (xvfb-run -a bash tests/run.sh).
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

# Prints the first window that xdotool search finds with these options; fails when none comes within 30 s.
window() {
  local id
  for attempt in $(seq 150); do
    id=$(xdotool search "$@" 2>/dev/null | head -1)
    [ -n "$id" ] && echo "$id" && return
    sleep 0.2
  done
  return 1
}

# Presses Return in the error box.
answer() {
  local box
  box=$(window --name '^Renrelia Compta$') && xdotool key --window "$box" Return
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
  answer; answered=$?
  wait $!
  [ $? = 1 ] && [ $answered = 0 ] && [ -f "$work/t2/RenreliaComptaSetup-0.4.4/dossier/fichier.txt" ] &&
    [ ! -e "$work/t2/evil.txt" ] && ! grep -q PORTABLE_EXECUTABLE_DIR "$work/refuse.out"
}

cancel() {
  python3 - "$work/big.zip" stubs/RenreliaCompta/bin/Debug/net48 <<'PY'
import os, sys, zipfile
with zipfile.ZipFile(sys.argv[1], 'w') as z:
    for name in os.listdir(sys.argv[2]):
        z.write(os.path.join(sys.argv[2], name), name)
    for i in range(20000):
        z.writestr('donnees/%05d.txt' % i, 'x')
PY
  dotnet build src -nologo -v q -p:Payload="$work/big.zip" -o "$work/cancel" > "$work/build.log" || return 1
  mkdir "$work/t3"
  TMPDIR=$work/t3 timeout 60 mono "$work/cancel/SetupLauncher.exe" > "$work/cancel.out" 2>&1 &
  # Closes the progress window as its close box does, while it is still unpacking.
  /usr/bin/python3 - "$(window --onlyvisible --name '^Installation de Renrelia Compta$')" <<'PY'
import sys
from Xlib import display, protocol
d = display.Display()
w = d.create_resource_object('window', int(sys.argv[1]))
w.send_event(protocol.event.ClientMessage(window=w, client_type=d.intern_atom('WM_PROTOCOLS'),
                                          data=(32, [d.intern_atom('WM_DELETE_WINDOW'), 0, 0, 0, 0])))
d.flush()
PY
  answer; answered=$?
  wait $!
  [ $? = 1 ] && [ $answered = 0 ] && ! grep -q -e PORTABLE_EXECUTABLE_DIR -e Unhandled "$work/cancel.out"
}

passed=0 failed=0
for test in launch refuse cancel; do
  if $test; then passed=$((passed + 1)); else echo "FAIL: $test"; failed=$((failed + 1)); fi
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
