#!/bin/bash
# Builds Launcher.exe and runs one test per job (../shared/JOBS.md) with mono under Xvfb and trayer.
cd "$(dirname "$0")/.."
dotnet build -c Release -v q || exit 1
repo=$PWD exe=$PWD/bin/Release/net48/Launcher.exe tmp=$(mktemp -d) pass=0 fail=0
export PATH=$repo/stubs:$PATH XDG_DATA_HOME=$repo/stubs EDGE_LOG=$tmp/edge.log DISPLAY=:57
check() { if eval "$2"; then pass=$((pass+1)); echo "ok - $1"; else fail=$((fail+1)); echo "not ok - $1"; fi; }
wait_for() { for i in $(seq 100); do eval "$1" && return 0; sleep 0.2; done; return 1; }
lines() { [ "$(wc -l < "$EDGE_LOG" 2>/dev/null)" = "$1" ]; }
menu() { xdotool mousemove 1011 13 click 3 sleep 1 mousemove 1000 $1 click 1; }
no_server() { ! pgrep -f "web/server.mjs" > /dev/null; }
health() { port=$1; shift; curl -s -o /dev/null -w '%{http_code}' "$@" http://127.0.0.1:$port/__desktop_health; }
# A node.exe that only records that it was started, for the tests where no server may start.
printf '#!/bin/sh\ntouch %s/ran\n' "$tmp" > "$tmp/node.exe" && chmod +x "$tmp/node.exe"

Xvfb :57 -screen 0 1024x768x24 & xvfb=$!
sleep 1; trayer --edge top --align right --widthtype pixel --width 200 --heighttype pixel --height 32 & trayer=$!
sleep 1; rm -rf stubs/LandaVan

# 1. Start: the first window, the profile folder, the server's health check and its cleaned environment.
NODE_OPTIONS=--inspect mono "$exe" & launcher=$!
wait_for "lines 1" && node=$(pgrep -P $launcher)
profile=$repo/stubs/LandaVan/BrowserProfile
check "start opens the first window" "[ \"\$(cat $EDGE_LOG)\" = '--no-first-run --user-data-dir=$profile --app=http://127.0.0.1:4450/' ] && [ -d $profile ]"
probe=$(tr '\0' '\n' < /proc/$node/environ | sed -n 's/^BRIVATRO_DESKTOP_PROBE=//p')
check "start's server answers its probe" "[ \$(health 4450 -H 'X-Brivatro-Desktop-Probe: $probe') = 204 ] && ! grep -q NODE_OPTIONS /proc/$node/environ"
# 2. Open another window: the menu's first item, then a double-click on the icon.
sleep 1; menu 27; wait_for "lines 2"; xdotool mousemove 1011 13 click --repeat 2 1
check "menu and double-click open windows" "wait_for 'lines 3'"
# 3. Exit: the menu's second item ends the launcher and its server.
menu 48
check "exit stops the launcher and the server" "wait_for '! kill -0 $launcher 2>/dev/null' && ! kill -0 $node 2>/dev/null"
kill $launcher $node 2>/dev/null

# 4. Smoke test.
check "smoke test exits 0 and stops the server" "mono $exe --smoke-test && no_server"

# 5. Single instance: the mutex held in this process makes Main return 1 without a server.
cat > $tmp/Second.cs <<'CS'
using System; using System.Reflection; using System.Threading;
static class Second { static void Main(string[] args) {
    using (new Mutex(true, @"Local\LandaVan.Windows.Preview")) {
        Assembly.LoadFrom(args[0]).GetType("Launcher").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--smoke-test" } });
        Console.WriteLine(Environment.ExitCode);
    } } }
CS
mcs -out:$tmp/Second.exe $tmp/Second.cs
check "a second copy returns 1 and starts no server" "[ \"\$(PATH=$tmp:\$PATH mono $tmp/Second.exe $exe)\" = 1 ] && [ ! -e $tmp/ran ]"

# 6. Failure: no Edge, a busy port, and the server's probe rule.
check "no Edge exits 1 before any server starts" "! PATH=$tmp:\$PATH XDG_DATA_HOME=$tmp mono $exe --smoke-test && [ ! -e $tmp/ran ]"
node -e 'require("http").createServer((q, s) => s.end("ok")).listen(4450, "127.0.0.1")' & busy=$!
sleep 1; check "a busy port exits 1" "! mono $exe --smoke-test"; kill $busy
BRIVATRO_PORT=4451 BRIVATRO_DESKTOP_PROBE=right node web/server.mjs & server=$!
sleep 1
check "the server gives 204 to its probe alone" "[ \$(health 4451 -H 'X-Brivatro-Desktop-Probe: right') = 204 ] && [ \$(health 4451 -H 'X-Brivatro-Desktop-Probe: wrong') != 204 ] && [ \$(health 4451) != 204 ]"
kill $server $trayer $xvfb; rm -rf "$tmp"
echo "$pass passed, $fail failed"
[ $fail = 0 ]
