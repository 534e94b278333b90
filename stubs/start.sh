#!/usr/bin/env bash
# Inicia o GaldeLio com a réplica local do portal EvvoTro e do site de downloads (stubs/portal) no
# lugar dos servidores reais: o app chega nela pelo HTTPS_PROXY e confia no certificado dela pelo
# SSL_CERT_FILE. A réplica para quando o app termina.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(dirname "$here")"

# Compila antes de desviar a rede para a réplica (o restore do NuGet precisa da rede normal).
dotnet build -v q -nologo "$root/src/GaldeLio" >&2

work="$(mktemp -d)"
python3 "$here/portal/portal.py" --dir "$work" &
portal=$!
trap 'kill $portal 2>/dev/null || true; rm -rf "$work"' EXIT
for _ in $(seq 100); do [ -s "$work/porta" ] && break; sleep 0.1; done
[ -s "$work/porta" ] || { echo "A réplica do portal não iniciou." >&2; exit 1; }

export HTTPS_PROXY="http://127.0.0.1:$(cat "$work/porta")" https_proxy="http://127.0.0.1:$(cat "$work/porta")"
export SSL_CERT_FILE="$work/ca.pem"
dotnet run --no-build --project "$root/src/GaldeLio" -- "$@"
