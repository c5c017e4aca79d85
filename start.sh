#!/usr/bin/env bash
# Builds and starts the site: the SQL Server stand-in (on the port of dbCredential.xml's Data Source),
# fastcgi-mono-server4 serving src/ at / (FASTCGI_PORT, 9000) and nginx in front of it (WEB_PORT, 8080).
# Logs and process ids go to /tmp/ApplicationUpdate; a second start stops the first.
set -e
cd "$(dirname "$0")"
WEB_PORT=${WEB_PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
run=/tmp/ApplicationUpdate
export MONO_IOMAP=all
dotnet build src -nologo -v q
dotnet build stubs/SqlServer -nologo -v q
mkdir -p $run
cat $run/*.pid 2> /dev/null | xargs -r kill 2> /dev/null || true
sleep 1
mkdir -p $(sed -n 's:.*<\(apppath\|txtpath\)>\(.*\)</.*:\2:p' src/dbCredential.xml)
sql_port=$(sed -n 's/.*Data Source=[^,<]*,\([0-9]*\).*/\1/p' src/dbCredential.xml | head -1)
(cd stubs/SqlServer && exec dotnet bin/Debug/net10.0/SqlServer.dll "$sql_port" > $run/sqlserver.log 2>&1) &
echo $! > $run/sqlserver.pid
fastcgi-mono-server4 /applications=/:"$PWD/src/" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" > $run/fastcgi.log 2>&1 &
echo $! > $run/fastcgi.pid
sed -e "s|WEB_PORT|$WEB_PORT|; s|FASTCGI_PORT|$FASTCGI_PORT|; s|SITE|$PWD/src|" nginx.conf > $run/nginx.conf
nginx -p $run -c $run/nginx.conf
curl -sf --retry 30 --retry-connrefused --retry-delay 2 -o /dev/null "http://127.0.0.1:$WEB_PORT/Default.aspx"
echo "ApplicationUpdate: http://127.0.0.1:$WEB_PORT/Default.aspx"
