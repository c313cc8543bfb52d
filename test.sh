#!/usr/bin/env bash
# Runs the tests against Azurite, which it installs, starts and stops.
cd "$(dirname "$0")" && npm install --no-save azurite@3.37.0 || exit 1
node_modules/.bin/azurite-blob --inMemoryPersistence --skipApiVersionCheck --disableTelemetry --blobHost 127.0.0.1 --blobPort 10000 > azurite.log 2>&1 &
azurite=$!
for i in $(seq 60); do (echo > /dev/tcp/127.0.0.1/10000) 2>/dev/null && break; sleep 1; done
dotnet test tests
code=$?
kill $azurite
wait $azurite
exit $code
