#!/usr/bin/env python3
"""Stand-in for the online catalogue service that RobotAppsDocumentProvider reads.

Serves the files of FOLDER, as they are at each request, on 127.0.0.1:PORT:
  /                the catalogue: a Documents root with one Document per file
  /get?id=NAME     the bytes of the file NAME (the form of download URL the provider expects)
and 404 for anything else.

Usage: python3 catalogue_server.py FOLDER PORT
"""
import datetime
import os
import sys
import urllib.parse
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class CatalogueHandler(BaseHTTPRequestHandler):
    folder = "."
    base = ""

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/":
            self.send(200, "application/xml", self.catalogue())
            return
        name = urllib.parse.parse_qs(url.query).get("id", [""])[0]
        path = os.path.join(self.folder, name)
        if url.path == "/get" and name and os.path.basename(name) == name and os.path.isfile(path):
            with open(path, "rb") as f:
                self.send(200, "application/octet-stream", f.read())
            return
        self.send(404, "text/plain", b"not found")

    def file_url(self, name):
        return self.base + "/get?" + urllib.parse.urlencode({"id": name})

    def catalogue(self):
        root = ET.Element("Documents")
        for name in sorted(os.listdir(self.folder)):
            path = os.path.join(self.folder, name)
            if not os.path.isfile(path):
                continue
            stem, extension = os.path.splitext(name)
            written = datetime.datetime.fromtimestamp(os.path.getmtime(path), datetime.timezone.utc)
            thumbnail = stem + ".png"
            document = ET.SubElement(root, "Document")
            for tag, text in (("FileName", name),
                              ("FileUrl", self.file_url(name)),
                              ("Title", stem),
                              ("FileSize", str(os.path.getsize(path))),
                              ("LastFileUpdate", written.strftime("%Y-%m-%dT%H:%M:%S")),
                              ("ThumbnailUrl", self.file_url(thumbnail if os.path.isfile(os.path.join(self.folder, thumbnail)) else name))):
                ET.SubElement(document, tag).text = text
            ET.SubElement(ET.SubElement(document, "Type"), "Name").text = extension[1:]
        return ET.tostring(root, encoding="utf-8", xml_declaration=True)

    def send(self, status, content_type, body):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    if len(sys.argv) != 3:
        sys.exit("usage: catalogue_server.py FOLDER PORT")
    CatalogueHandler.folder = sys.argv[1]
    CatalogueHandler.base = "http://127.0.0.1:%d" % int(sys.argv[2])
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), CatalogueHandler)
    print("serving %s at %s/" % (CatalogueHandler.folder, CatalogueHandler.base), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
