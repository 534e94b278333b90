#!/usr/bin/env python3
"""Réplica local do portal EvvoTro (portal.example) e do site de downloads (downloads.example).

Stand-in de desenvolvimento: não é o portal de verdade. Escuta em 127.0.0.1 como o proxy HTTPS que
HTTPS_PROXY aponta: responde ao CONNECT, fala TLS com um certificado para os dois nomes (feito
com openssl ao iniciar, assinado por uma autoridade própria que o app aceita via SSL_CERT_FILE) e
serve os arquivos de site/<host>/<caminho>, com 404 para o que não existe.

Uso: portal.py --dir PASTA   (grava PASTA/ca.pem e PASTA/porta quando estiver pronto)
"""
import argparse
import http.server
import mimetypes
import os
import ssl
import subprocess
import sys
import threading

SITE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "site")
HOSTS = sorted(os.listdir(SITE))


def make_certificates(folder):
    """Autoridade própria (ca.pem) e o certificado do servidor para os dois nomes."""
    def openssl(*args):
        subprocess.run(["openssl", *args], check=True, capture_output=True)

    ca_key, ca_pem = os.path.join(folder, "ca.key"), os.path.join(folder, "ca.pem")
    key, csr, pem = (os.path.join(folder, n) for n in ("site.key", "site.csr", "site.pem"))
    ext = os.path.join(folder, "site.ext")
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=Portal EvvoTro local",
            "-keyout", ca_key, "-out", ca_pem)
    openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + HOSTS[0], "-keyout", key, "-out", csr)
    with open(ext, "w") as f:
        f.write("subjectAltName=" + ",".join("DNS:" + h for h in HOSTS) + "\n")
    openssl("x509", "-req", "-in", csr, "-CA", ca_pem, "-CAkey", ca_key, "-CAcreateserial", "-days", "2",
            "-extfile", ext, "-out", pem)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(pem, key)
    return context


class SiteHandler(http.server.BaseHTTPRequestHandler):
    """Uma conexão TLS já aberta pelo CONNECT: serve os arquivos do host pedido."""
    protocol_version = "HTTP/1.1"

    def __init__(self, request, client_address, server, host):
        self.site_host = host
        super().__init__(request, client_address, server)

    def log_message(self, fmt, *args):
        sys.stderr.write("[portal] %s %s\n" % (self.site_host, fmt % args))

    def send_file(self, body_too):
        path = self.path.split("?", 1)[0]
        local = os.path.normpath(os.path.join(SITE, self.site_host, *[p for p in path.split("/") if p]))
        if os.path.isdir(local):
            local = os.path.join(local, "index.html")
        if not local.startswith(os.path.join(SITE, self.site_host)) or not os.path.isfile(local):
            body = b"Nao encontrado\n"
            self.send_response(404)
            self.send_header("Content-Type", "text/plain; charset=utf-8")
        else:
            with open(local, "rb") as f:
                body = f.read()
            kind = "text/plain" if local.endswith((".sh", ".ps1", ".txt")) or "." not in os.path.basename(local) \
                else mimetypes.guess_type(local)[0] or "application/octet-stream"
            self.send_response(200)
            self.send_header("Content-Type", kind + ("; charset=utf-8" if kind.startswith("text/") else ""))
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if body_too:
            self.wfile.write(body)

    def do_GET(self):
        self.send_file(True)

    def do_HEAD(self):
        self.send_file(False)


class ProxyHandler(http.server.BaseHTTPRequestHandler):
    """O proxy: só aceita CONNECT para os hosts que a réplica conhece."""

    def log_message(self, fmt, *args):
        sys.stderr.write("[proxy] %s\n" % (fmt % args))

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        if host not in HOSTS:
            self.send_error(502, "Host fora da replica do portal")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        try:
            tls = self.server.tls.wrap_socket(self.connection, server_side=True)
            SiteHandler(tls, self.client_address, self.server, host)
        except (ssl.SSLError, OSError) as e:
            sys.stderr.write("[proxy] conexao encerrada: %s\n" % e)
        self.close_connection = True


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--dir", required=True, help="pasta para o certificado e a porta")
    args = parser.parse_args()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), ProxyHandler)
    server.daemon_threads = True
    server.tls = make_certificates(args.dir)
    with open(os.path.join(args.dir, "porta"), "w") as f:
        f.write(str(server.server_address[1]))
    sys.stderr.write("[proxy] replica do portal em 127.0.0.1:%d (%s)\n" % (server.server_address[1], ", ".join(HOSTS)))
    server.serve_forever()


if __name__ == "__main__":
    main()
