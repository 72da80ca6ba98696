#!/usr/bin/env bash
# Demo setup for running the MelraFen service here (Mono, with the stand-ins in stubs/).
# Usage, from the repo root: bash stubs/demo/setup.sh [demoFolder]   (default: demo)
# Builds the service and the two stand-ins, then makes a fresh demo folder:
#   registry/  Mono registry (MONO_REGISTRY_PATH)     eventlog/  Mono local event log
#   data/      SQL data folder (ZENVORIA.db, DEMOAGENCY.db)
#   clinical/  the agency's clinical folder           hhweb/     stand-in data (accounts, queue)
#   run/       the service's working folder
# Environment: DEMO_PORT (stand-in port, default 8765).
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(cd "$here/../.." && pwd)"
demo="$(realpath -m "${1:-$root/demo}")"
port="${DEMO_PORT:-8765}"

data_source="ZenvoriaDemo"   # DefaultDataSource: not mssqlauth...
default_db="ZENVORIA"
agency_db="DEMOAGENCY"
user_id="demo"
password="demo-pass"
site_name="DEMOSITE"

case "$demo" in
    / | "$root" | "$HOME" | "$root/src" | "$root/stubs" | "$here")
        echo "setup: refusing to use '$demo' as the demo folder" >&2
        exit 1 ;;
esac

echo "== building"
for project in src/MelraFen.csproj stubs/sqlcmd/sqlcmd.csproj stubs/HHWeb/HHWeb.csproj; do
    dotnet build "$root/$project" -nologo -v quiet
done
sqlcmd="$root/stubs/sqlcmd/bin/Debug/net48/sqlcmd.exe"

echo "== demo folder $demo"
rm -rf "$demo"
mkdir -p "$demo"/{registry,eventlog,data,clinical,hhweb,run}
clinical="$demo/clinical/"

echo "== registry"
# The service appends the digits of its process name to DefaultDataSource to find its ODBC DSN
# and its Sys_Company rows; under mono-service the process name is "mono-service" (no digits), so
# the DSN is DefaultDataSource itself. The same csharp call reports .NET's machine name.
machine_name="$(MONO_REGISTRY_PATH="$demo/registry" \
    DEMO_SOURCE="$data_source" DEMO_DB="$default_db" DEMO_SERVER="$demo/data" \
    csharp -e '
        var config = @"HKEY_LOCAL_MACHINE\SOFTWARE\HomeCare Accounting Solutions\ZENVORIA\CurrentConfig";
        var source = Environment.GetEnvironmentVariable("DEMO_SOURCE");
        Microsoft.Win32.Registry.SetValue(config, "DefaultDataSource", source);
        Microsoft.Win32.Registry.SetValue(config, "DefaultDatabase", Environment.GetEnvironmentVariable("DEMO_DB"));
        Microsoft.Win32.Registry.SetValue(config, "DeVeroStatInterval", "1");
        Microsoft.Win32.Registry.SetValue(config, "DeVeroXMLRetainDays", "30");
        Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ODBC\ODBC.INI\" + source, "Server",
            Environment.GetEnvironmentVariable("DEMO_SERVER"));
        print(Environment.MachineName);')"

echo "== databases"
for db in "$default_db" "$agency_db"; do
    mono "$sqlcmd" -S "$demo/data" -d "$db" -i "$root/src/MelraFen/Database/Schema.sql"
done
# seed.sql with this machine's values in place of its $(...) placeholders ('|' never occurs in them).
sed -e "s|\$(AgencyDatabase)|$agency_db|g" \
    -e "s|\$(DataSource)|$data_source|g" \
    -e "s|\$(MachineName)|${machine_name//\'/\'\'}|g" \
    -e "s|\$(ClinicalFolder)|${clinical//\'/\'\'}|g" \
    -e "s|\$(BaseUrl)|http://127.0.0.1:$port|g" \
    -e "s|\$(UserId)|$user_id|g" \
    -e "s|\$(Password)|$password|g" \
    -e "s|\$(SiteName)|$site_name|g" \
    "$here/seed.sql" > "$demo/seed.sql"
mono "$sqlcmd" -S "$demo/data" -d "$agency_db" -i "$demo/seed.sql"

echo "== clinical web service stand-in data"
echo "$user_id|$password|$site_name" > "$demo/hhweb/accounts.txt"
for type in patients users physicians referrers insurances diagnoses assessments authorizations notes Facilities locationofcare levelofcare orders; do
    mkdir -p "$demo/hhweb/queue/$type"
    cp "$here/records/$type/"*.xml "$demo/hhweb/queue/$type/"
done

# mono-service changes to the -d: folder before it loads the assembly, so its path must be absolute.
cat <<EOF
== ready
Start the stand-in:  mono $root/stubs/HHWeb/bin/Debug/net48/HHWeb.exe $port $demo/hhweb
Start the service:   MONO_REGISTRY_PATH=$demo/registry MONO_EVENTLOG_TYPE=local:$demo/eventlog mono-service --debug -l:$demo/MelraFen.lock -d:$demo/run $root/src/bin/Debug/net48/MelraFen.exe
Stop the service:    kill \$(cat $demo/MelraFen.lock)
EOF
