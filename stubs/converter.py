#!/usr/bin/env python3
"""Stand-in for the office-to-PDF preview converter: an HTTP server for api/officeToPdf.

It fetches download_url and, for an office extension, answers a minimal PDF made from what it
fetched; any other extension gets status 415 with a text body. Usage: converter.py [PORT]
(default 58090, the port of PreviewFileConvertServiceUrl), bound to 127.0.0.1.
"""
import sys
import urllib.parse
import urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OFFICE = {"doc", "docx", "xls", "xlsx", "ppt", "pptx", "rtf", "wps", "odt", "ods", "odp", "txt"}


def make_pdf(text):
    text = text.replace("\\", "\\\\").replace("(", "\\(").replace(")", "\\)")
    stream = f"BT /F1 12 Tf 72 720 Td ({text}) Tj ET".encode("latin-1", "replace")
    objects = [
        b"<< /Type /Catalog /Pages 2 0 R >>",
        b"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        b"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
        b"<< /Length %d >>\nstream\n" % len(stream) + stream + b"\nendstream",
        b"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
    ]
    out = bytearray(b"%PDF-1.4\n")
    offsets = []
    for number, body in enumerate(objects, 1):
        offsets.append(len(out))
        out += b"%d 0 obj\n" % number + body + b"\nendobj\n"
    xref = len(out)
    out += b"xref\n0 %d\n0000000000 65535 f \n" % (len(objects) + 1)
    out += b"".join(b"%010d 00000 n \n" % o for o in offsets)
    out += b"trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objects) + 1, xref)
    return bytes(out)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        if url.path.rstrip("/") != "/api/officeToPdf":
            return self.reply(404, b"not found", "text/plain")
        query = urllib.parse.parse_qs(url.query)
        ext = query.get("ext", [""])[0].lower()
        if ext not in OFFICE:
            return self.reply(415, f"Unsupported file type: {ext}".encode(), "text/plain; charset=utf-8")
        try:
            with urllib.request.urlopen(query.get("download_url", [""])[0], timeout=30) as source:
                content = source.read()
        except Exception as error:
            return self.reply(502, f"Download failed: {error}".encode(), "text/plain; charset=utf-8")
        name = query.get("filename", ["file.pdf"])[0]
        pdf = make_pdf(f"{name}: converted from {len(content)} bytes of .{ext}")
        self.reply(200, pdf, "application/pdf")

    def reply(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("converter: " + fmt % args + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 58090
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
