#!/usr/bin/env bash
# Instalador do EvvoTro Fiscal para Linux (réplica local do portal EvvoTro, stubs/portal): falha.
echo "[info] Baixando o EvvoTro Fiscal…"
sleep 1
echo "[erro] O pacote do EvvoTro Fiscal para Linux está indisponível no momento."
exit 1
