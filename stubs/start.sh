#!/usr/bin/env bash
# Starts the service with its stand-ins: the SQL Server stand-in on the schema, the two serial
# lines (socat pty pairs linked as COM16 and COM20), the Opto and LINX stand-ins on their device
# ends (each in a session of its own, so that Ctrl-C reaches the service first), then the service
# under mono-service (MONO_IOMAP=all, the pty LD_PRELOAD library).
#   bash stubs/start.sh          builds if needed and runs the service in run/ until Ctrl-C
#   bash stubs/start.sh stop     stops it: the service through OnStop, then the stand-ins
#   bash stubs/start.sh test     the same stand-ins in a fresh run-test/, then the tests
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
mode=${1:-start}
run=$root/run
[ "$mode" = test ] && run=$root/run-test
if [ "$mode" = stop ]; then
	kill "$(cat "$run/start.pid")"
	exit
fi

cfg=Debug
svcbin=$root/src/GarmeZo/bin/$cfg/net48
stubbin=bin/$cfg/net10.0
if [ "$mode" = test ] || [ ! -f "$svcbin/GarmeZo.exe" ] || [ ! -f "$root/stubs/ptyshim.so" ]; then
	dotnet build -v q -nologo "$root/src/GarmeZo/GarmeZo.csproj" || exit 1
	dotnet build -v q -nologo "$root/stubs/SqlServer/SqlServer.csproj" || exit 1
	dotnet build -v q -nologo "$root/stubs/Devices/Devices.csproj" || exit 1
	gcc -shared -fPIC -o "$root/stubs/ptyshim.so" "$root/stubs/ptyshim.c" -ldl || exit 1
	[ "$mode" = test ] && { dotnet build -v q -nologo "$root/tests/GarmeZo.Tests/GarmeZo.Tests.csproj" || exit 1; }
fi

[ "$mode" = test ] && rm -rf "$run"
mkdir -p "$run"
echo $$ > "$run/start.pid"
pids=()
svc=
stop() {
	trap - INT TERM EXIT
	if [ -n "$svc" ]; then
		kill "$svc" 2>/dev/null
		wait "$svc" 2>/dev/null
	fi
	exec 2>/dev/null
	kill "${pids[@]}"
	wait
	rm -f "$run/start.pid"
}
trap 'stop; exit 130' INT TERM
trap stop EXIT

setsid dotnet "$root/stubs/SqlServer/$stubbin/SqlServer.dll" --db "$run/garmezo.db" --schema "$root/src/GarmeZo/schema.sql" >"$run/sqlserver.log" 2>&1 &
pids+=($!)
setsid socat pty,raw,echo=0,link="$run/COM16" pty,raw,echo=0,link="$run/opto.dev" &
pids+=($!)
setsid socat pty,raw,echo=0,link="$run/COM20" pty,raw,echo=0,link="$run/linx.dev" &
pids+=($!)
for i in $(seq 100); do
	[ -e "$run/opto.dev" ] && [ -e "$run/linx.dev" ] && (: </dev/tcp/127.0.0.1/1433) 2>/dev/null && break
	sleep 0.1
done
setsid dotnet "$root/stubs/Devices/$stubbin/Devices.dll" opto "$run/opto.dev" "$run/opto.in" "$run/opto.out" &
pids+=($!)
setsid dotnet "$root/stubs/Devices/$stubbin/Devices.dll" linx "$run/linx.dev" "$run/linx.in" "$run/linx.out" &
pids+=($!)

export MONO_IOMAP=all
if [ "$mode" = test ]; then
	GARMEZO_RUN=$run LD_PRELOAD=$root/stubs/ptyshim.so dotnet test --no-build "$root/tests/GarmeZo.Tests/GarmeZo.Tests.csproj"
	exit
fi

cp "$svcbin"/GarmeZo.exe "$svcbin"/GarmeZo.exe.config "$run"/
echo "Service in $run: its log GarmeZo.log, symix.dat, the database garmezo.db (sqlite3);"
echo "feed the devices through opto.in and linx.in, read what the service sent in opto.out and linx.out."
LD_PRELOAD=$root/stubs/ptyshim.so mono-service --no-daemon -l:"$run/svc.lock" -d:"$run" "$run/GarmeZo.exe" &
svc=$!
wait "$svc"
