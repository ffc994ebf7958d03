#!/usr/bin/env bash
# Builds the program, starts the stand-in server of stubs/ on this machine and runs all tests
# against it.
set -euo pipefail
cd "$(dirname "$0")/.."
port=18457
dotnet build stubs/StandIn -v q -nologo
dotnet stubs/StandIn/bin/Debug/net10.0/StandIn.dll --urls "http://127.0.0.1:$port" --Logging:LogLevel:Default=Warning &
stand_in=$!
trap 'kill $stand_in' EXIT
for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
export MESAI_TELEGRAM_API="http://127.0.0.1:$port" MESAI_TELEGRAM_TOKEN=stand-in MESAI_IP_URL="http://127.0.0.1:$port/"
dotnet test tests/Mesai.Tests
