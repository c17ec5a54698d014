# Stand-in for the public-IP web service that Base.RouterService.GetRouterPublicIP() asks (the real
# one is on the internet): it answers every GET with the caller's own address as plain text.
# Usage: python3 public_ip_service.py [port]  (port 0 lets the system choose); prints the port.
import http.server
import sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = self.client_address[0].encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8080), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
