#!/usr/bin/env bash
# Instalador do EvvoTro Prisma para Linux (réplica local do portal EvvoTro, stubs/portal).
set -euo pipefail
app="prisma"
nome="EvvoTro Prisma"
dados="${XDG_DATA_HOME:-$HOME/.local/share}"
dir="$dados/evvotro/$app"
# Instala sempre a versão publicada em versao.txt.
versao="2.1.0"

echo "[info] Instalando o $nome $versao em $dir"
mkdir -p "$dir" "$dados/applications"
sleep 1
echo "[info] Copiando os arquivos…"
cat > "$dir/$app" <<PROGRAMA
#!/usr/bin/env bash
# $nome $versao (programa de demonstração da réplica do portal)
echo "$nome $versao em execução"
sleep 600
PROGRAMA
chmod +x "$dir/$app"
echo "$versao" > "$dir/versao.txt"
sleep 1
echo "[info] Criando o atalho no menu…"
cat > "$dados/applications/evvotro-$app.desktop" <<ATALHO
[Desktop Entry]
Type=Application
Name=$nome
Exec=$dir/$app
Icon=evvotro-$app
Categories=Office;
X-EvvoTro-Id=$app
X-EvvoTro-Version=$versao
ATALHO
echo "[ok] $nome $versao instalado."
