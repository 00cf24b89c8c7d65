#!/usr/bin/env bash
# bash start.sh build            builds the site, the stand-ins and the patched xsp4
# bash start.sh [extra.sql ...]  starts the stand-ins, then the site on http://127.0.0.1:8080/
#                                (a new database from db/schema.sql and the extra .sql files; data in $DATA)
set -e
cd "$(dirname "$0")"
ROOT=$(pwd)
XSP=${XSP:-$ROOT/.build/xsp}
DATA=${DATA:-$ROOT/.build/data}
CECIL=$(ls -d /usr/lib/mono/gac/Mono.Cecil/0.11*/ | head -n 1)
if [ "${1:-}" = build ] || [ ! -f "$XSP/xsp4.exe" ] || [ ! -f site/bin/Backend.dll ]; then
  dotnet build Backend.csproj -nologo -v q
  dotnet build stubs/SqlServer -nologo -v q -o .build/SqlServer
  dotnet build stubs/Services -nologo -v q -o .build/Services
  mkdir -p "$XSP"
  mcs -target:library -out:"$XSP/TlsShim.dll" stubs/Xsp/TlsShim.cs
  mcs -r:"$CECIL/Mono.Cecil.dll" -out:"$XSP/Patch.exe" stubs/Xsp/Patch.cs
  MONO_PATH=$CECIL mono "$XSP/Patch.exe" /usr/lib/mono/4.5/xsp4.exe "$XSP"
  [ "${1:-}" = build ] && exit 0
fi
mkdir -p "$DATA/files"
rm -f "$DATA/backend.db" "$DATA/services.log"
SQL=()
for f in "$@"; do SQL+=("$(realpath "$f")"); done
dotnet .build/SqlServer/SqlServer.dll --port 14330 --db "$DATA/backend.db" db/schema.sql "${SQL[@]}" &
dotnet .build/Services/Services.dll --http 8090 --smtp 2525 --log "$DATA/services.log" --files "$DATA/files" $SERVICES_ARGS &
cd site
MONO_PATH=$XSP exec mono "$XSP/xsp4.exe" --port 8080 --address 127.0.0.1 --nonstop
