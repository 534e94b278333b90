#!/usr/bin/env bash
# Instalador do GaldeLio para Linux (réplica local do site de downloads, stubs/portal).
set -euo pipefail
versao="1.1.0"
dir="$HOME/.local/opt/galdelio"
echo "[info] Baixando o GaldeLio $versao…"
sleep 1
mkdir -p "$dir"
echo "$versao" > "$dir/versao.txt"
echo "[info] Arquivos do GaldeLio $versao copiados para $dir"
echo "[ok] GaldeLio $versao instalado. Abra o GaldeLio novamente."
