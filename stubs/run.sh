#!/usr/bin/env bash
# Starts the program on its stand-ins: builds it, runs the feedback endpoint replacement in the background on
# 127.0.0.1:5080 (the app reaches it through http_proxy), then the phone shell, which reads commands from
# standard input. Arguments go to the shell (e.g. --no-camera). Engine log lines go to standard error.
set -e
cd "$(dirname "$0")/.."
dotnet build PPWPMath.sln -nologo -v q > /dev/null || dotnet build PPWPMath.sln -nologo -v q -clp:ErrorsOnly
dotnet stubs/FeedbackServer/bin/Debug/net10.0/FeedbackServer.dll http://127.0.0.1:5080 feedback-uploads &
server=$!
trap 'kill $server' EXIT
http_proxy=http://127.0.0.1:5080 dotnet stubs/PhoneHost/bin/Debug/net10.0/PhoneHost.dll "$@"
