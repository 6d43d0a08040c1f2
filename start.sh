#!/usr/bin/env bash
# Starts the stand-in server (stubs/Elsatra.Stubs), then Elsatra pointed at it.
# Settings can be overridden from the environment (see README.md).
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
run=${ELSATRA_RUN_DIR:-$root/.run}
stub=${ELSATRA_STUB_URL:-https://localhost:7443}
mkdir -p "$run"
[ -n "${ELSATRA_NO_BUILD:-}" ] || dotnet build Elsatra.sln -v q -nologo >&2
rm -f "$run/ca-bundle.pem"
dotnet stubs/Elsatra.Stubs/bin/Debug/net10.0/Elsatra.Stubs.dll --urls "$stub" --bundle "$run/ca-bundle.pem" \
  --data "$root/stubs/data" >"$run/stubs.log" 2>&1 &
stub_pid=$!
trap 'kill $stub_pid 2>/dev/null || true; wait $stub_pid 2>/dev/null || true' EXIT INT TERM
for _ in $(seq 1 100); do [ -f "$run/ca-bundle.pem" ] && break; sleep 0.1; done
for _ in $(seq 1 100); do curl -s --cacert "$run/ca-bundle.pem" -o /dev/null "$stub/" && break; sleep 0.1; done
export SSL_CERT_FILE="$run/ca-bundle.pem"
export PATH="$root/stubs/bin:$PATH"
export ELSATRA_SHELL_LOG="${ELSATRA_SHELL_LOG:-$run/opened.log}"
export ELSATRA_SEARCH_INDEX_OFF="${ELSATRA_SEARCH_INDEX_OFF:-$run/search-index-off}"
export Auth__Authority="${Auth__Authority:-$stub/organizations}"
export Graph__BaseUrl="${Graph__BaseUrl:-$stub/v1.0}"
export PortalApi__BaseUrl="${PortalApi__BaseUrl:-$stub}"
# TelemetryService reads the portal only from the appsettings.json the program runs from.
sed -i "/\"PortalApi\"/,/}/ s|\"BaseUrl\": *\"[^\"]*\"|\"BaseUrl\": \"$PortalApi__BaseUrl\"|" src/bin/Debug/net10.0/appsettings.json
export AzureOpenAI__ChatUrl="${AzureOpenAI__ChatUrl-$stub/openai/chat/completions}"
export AzureOpenAI__SubscriptionKey="${AzureOpenAI__SubscriptionKey-stub-gateway-key}"
export AzureOpenAI__DeploymentName="${AzureOpenAI__DeploymentName-elsatra-chat}"
unset SUDO_USER
dotnet src/bin/Debug/net10.0/Elsatra.dll "$@"
