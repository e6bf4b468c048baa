#!/usr/bin/env node
// Stand-in for MetaClean's licensing service, which can't be had. It ALWAYS refuses: it holds no
// licence, grants no trial and has no key to sign a lease with. It serves HTTPS on 127.0.0.1 with
// a self-signed localhost certificate made by openssl at start (the TLS key stays in memory; only
// the certificate is written, for clients to trust through SSL_CERT_FILE).
// It reads the requests LicenseService sends and answers them in the form LicenseService reads:
//   POST /v1/trial    {"installationId":"<guid>"}          -> 403 {"error":"invalidLicense"}
//   POST /v1/activate {"key":"MC-...","installationId":"<guid>"} -> 403 {"error":"invalidLicense"}
//   a malformed body -> 400 {"error":"invalidRequest"}, another path -> 404, another method -> 405.
// Usage: node license-server.js [--port 8443] [--cert <file>]  (defaults: 8443, $TMPDIR/metaclean-license-server.pem)
'use strict';
const { execFileSync } = require('child_process');
const fs = require('fs');
const https = require('https');
const os = require('os');
const path = require('path');

const option = (name, fallback) => {
  const i = process.argv.indexOf(name);
  return i > 0 && process.argv[i + 1] ? process.argv[i + 1] : fallback;
};
const port = Number(option('--port', '8443'));
const certFile = path.resolve(option('--cert', path.join(os.tmpdir(), 'metaclean-license-server.pem')));

const pem = execFileSync('openssl', ['req', '-x509', '-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:prime256v1',
  '-nodes', '-keyout', '-', '-out', '-', '-days', '30', '-subj', '/CN=localhost',
  '-addext', 'subjectAltName=DNS:localhost,IP:127.0.0.1'], { stdio: ['ignore', 'pipe', 'ignore'] }).toString();
const key = pem.match(/-----BEGIN PRIVATE KEY-----[^]*?-----END PRIVATE KEY-----\n/)[0];
const cert = pem.match(/-----BEGIN CERTIFICATE-----[^]*?-----END CERTIFICATE-----\n/)[0];
fs.writeFileSync(certFile, cert);

const guid = /^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$/i;
const routes = {
  '/v1/trial': (body) => guid.test(body.installationId) && Object.keys(body).length === 1,
  '/v1/activate': (body) => typeof body.key === 'string' && body.key.trim() !== '' && guid.test(body.installationId)
    && Object.keys(body).length === 2,
};

function answer(res, status, error) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify({ error }));
}

const server = https.createServer({ key, cert }, (req, res) => {
  const route = new URL(req.url, 'https://localhost').pathname;
  if (!routes[route]) return answer(res, 404, 'notFound');
  if (req.method !== 'POST') return answer(res, 405, 'methodNotAllowed');
  const chunks = [];
  let size = 0;
  req.on('data', (chunk) => {
    size += chunk.length;
    if (size > 65536) req.destroy(); else chunks.push(chunk);
  });
  req.on('end', () => {
    let body;
    try { body = JSON.parse(Buffer.concat(chunks).toString('utf8')); } catch { body = null; }
    if (!body || typeof body !== 'object' || !routes[route](body)) {
      console.log(`${req.method} ${route}: invalid request`);
      return answer(res, 400, 'invalidRequest');
    }
    // No licence exists here and no lease can be signed, so every well-formed request is refused.
    console.log(`${req.method} ${route} installation ${body.installationId}: refused (invalidLicense)`);
    answer(res, 403, 'invalidLicense');
  });
});

server.listen(port, '127.0.0.1', () => {
  console.log(`MetaClean licence-server stand-in (always refuses) on https://localhost:${port}/v1/`);
  console.log(`certificate: ${certFile}  (start clients with SSL_CERT_FILE=${certFile})`);
});
