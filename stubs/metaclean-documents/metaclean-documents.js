#!/usr/bin/env node
// MetaClean stand-in for the metaclean-documents engine (the real engine is not available).
// Answers DocumentService's protocol version 1 (`metaclean-documents --request request.json`,
// one JSON report on stdout) for the commands capabilities, inspect, clean and edit, for Word,
// Excel and PowerPoint files (docx, xlsx, pptx) whose properties live in docProps/core.xml and
// docProps/app.xml. The zip work is handed on to npm's jszip.
'use strict';
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const JSZip = require('jszip');

const CORE = 'docProps/core.xml';
const APP = 'docProps/app.xml';
const NS = {
  cp: 'http://schemas.openxmlformats.org/package/2006/metadata/core-properties',
  dc: 'http://purl.org/dc/elements/1.1/',
  dcterms: 'http://purl.org/dc/terms/',
  xsi: 'http://www.w3.org/2001/XMLSchema-instance',
  ep: 'http://schemas.openxmlformats.org/officeDocument/2006/extended-properties',
};
const FORMATS = ['docx', 'xlsx', 'pptx'];
// [id suffix, part, namespace key, element name, label, category, kind]
const PROPERTIES = [
  ['creator', CORE, 'dc', 'creator', 'Author', 'privacy'],
  ['lastModifiedBy', CORE, 'cp', 'lastModifiedBy', 'Last modified by', 'privacy'],
  ['company', APP, 'ep', 'Company', 'Company', 'privacy'],
  ['manager', APP, 'ep', 'Manager', 'Manager', 'privacy'],
  ['title', CORE, 'dc', 'title', 'Title', 'descriptive'],
  ['subject', CORE, 'dc', 'subject', 'Subject', 'descriptive'],
  ['keywords', CORE, 'cp', 'keywords', 'Keywords', 'descriptive'],
  ['description', CORE, 'dc', 'description', 'Comments', 'descriptive'],
  ['category', CORE, 'cp', 'category', 'Category', 'descriptive'],
  ['contentStatus', CORE, 'cp', 'contentStatus', 'Content status', 'descriptive'],
  ['language', CORE, 'dc', 'language', 'Language', 'descriptive'],
  ['identifier', CORE, 'dc', 'identifier', 'Identifier', 'descriptive'],
  ['version', CORE, 'cp', 'version', 'Version', 'descriptive'],
  ['hyperlinkBase', APP, 'ep', 'HyperlinkBase', 'Hyperlink base', 'descriptive'],
  ['created', CORE, 'dcterms', 'created', 'Created', 'technical', 'utc-date'],
  ['modified', CORE, 'dcterms', 'modified', 'Modified', 'technical', 'utc-date'],
  ['lastPrinted', CORE, 'cp', 'lastPrinted', 'Last printed', 'technical', 'utc-date'],
  ['revision', CORE, 'cp', 'revision', 'Revision number', 'technical', 'integer'],
  ['totalTime', APP, 'ep', 'TotalTime', 'Total editing time (minutes)', 'technical', 'integer'],
  ['application', APP, 'ep', 'Application', 'Application', 'technical'],
  ['appVersion', APP, 'ep', 'AppVersion', 'Application version', 'technical'],
  ['template', APP, 'ep', 'Template', 'Template', 'technical'],
].map(([key, part, ns, name, label, category, kind = 'text']) =>
  ({ id: 'ooxml.' + key, part, ns, name, label, category, kind }));
const WARNING = 'Only supported document-level metadata is inspected: the properties in docProps/core.xml and docProps/app.xml. Embedded media, comments and tracked changes are not checked.';

class Refusal extends Error {}

const sha256 = bytes => crypto.createHash('sha256').update(bytes).digest('hex');
const unescape = text => text.replace(/<!\[CDATA\[([\s\S]*?)\]\]>/g, (_, c) => c.replace(/&/g, '&amp;').replace(/</g, '&lt;'))
  .replace(/&(#x[0-9a-f]+|#\d+|amp|lt|gt|quot|apos);/gi, (_, e) =>
    e[0] === '#' ? String.fromCodePoint(e[1].toLowerCase() === 'x' ? parseInt(e.slice(2), 16) : parseInt(e.slice(1), 10))
      : { amp: '&', lt: '<', gt: '>', quot: '"', apos: "'" }[e.toLowerCase()]);
const escape = text => text.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
const quote = text => text.replace(/[.*+?^${}()|[\]\\]/g, '\\$&');

// The namespace prefixes declared on the part's root element ('' for the default namespace).
function prefixes(xml) {
  const root = /<(?![?!])[^>]*>/.exec(xml);
  const found = {};
  if (root) for (const m of root[0].matchAll(/xmlns(?::([\w.-]+))?\s*=\s*["']([^"']*)["']/g)) found[m[2]] ??= m[1] ?? '';
  return found;
}

// Finds the property's element in the part; returns its text, the whole match and its position.
function locate(xml, property) {
  const declared = prefixes(xml);
  for (const [uri, prefix] of Object.entries(declared)) {
    if (uri !== NS[property.ns]) continue;
    const qualified = quote((prefix ? prefix + ':' : '') + property.name);
    // Comments are blanked (same length) so a commented-out property is never taken for the value.
    const m = new RegExp(`<${qualified}(\\s[^>]*?)?(?:/>|>([\\s\\S]*?)</${qualified}\\s*>)`)
      .exec(xml.replace(/<!--[\s\S]*?-->/g, comment => ' '.repeat(comment.length)));
    if (m) return { text: unescape(m[2] ?? ''), match: m[0], attributes: m[1] ?? '', index: m.index };
  }
  return null;
}

// Writes (or with an empty value removes) one property and returns the new part text.
function write(xml, property, value) {
  const found = locate(xml, property);
  if (value === '') return found ? xml.slice(0, found.index) + xml.slice(found.index + found.match.length) : xml;
  const declared = prefixes(xml);
  let prefix = declared[NS[property.ns]];
  let attributes = found ? found.attributes : '';
  // A namespace the part lacks is declared on its root element, where prefixes() reads it.
  let declarations = '';
  if (!found) {
    if (prefix === undefined) {
      prefix = property.ns;
      declarations += ` xmlns:${prefix}="${NS[property.ns]}"`;
    }
    if (property.ns === 'dcterms') {
      let xsi = declared[NS.xsi];
      if (!xsi) { xsi = 'xsi'; declarations += ` xmlns:xsi="${NS.xsi}"`; }
      attributes += ` ${xsi}:type="${prefix ? prefix + ':' : ''}W3CDTF"`;
    }
  }
  if (declarations) {
    const root = /<(?![?!])[^>]*?(?=\/?>)/.exec(xml);
    if (root) xml = xml.slice(0, root.index + root[0].length) + declarations + xml.slice(root.index + root[0].length);
  }
  const name = (prefix ? prefix + ':' : '') + property.name;
  const element = `<${name}${attributes}>${escape(value)}</${name}>`;
  if (found) return xml.slice(0, found.index) + element + xml.slice(found.index + found.match.length);
  const close = xml.lastIndexOf('</');
  if (close < 0) throw new Refusal(`${property.part} has no root element to hold ${property.label}.`);
  return xml.slice(0, close) + element + xml.slice(close);
}

function formatOf(file) {
  const format = path.extname(file).slice(1).toLowerCase();
  if (!FORMATS.includes(format)) throw new Refusal(`Unsupported document format: ${path.basename(file)}. This engine handles ${FORMATS.join(', ')}.`);
  return format;
}

async function open(bytes, file) {
  let zip;
  try { zip = await JSZip.loadAsync(bytes); } catch (e) { throw new Refusal(`${path.basename(file)} is not a readable Office document (${e.message}).`); }
  if (!zip.file('[Content_Types].xml')) throw new Refusal(`${path.basename(file)} is not an Office Open XML package.`);
  const parts = {};
  for (const part of [CORE, APP]) parts[part] = zip.file(part) ? await zip.file(part).async('string') : null;
  return { zip, parts };
}

async function inspect(file) {
  const format = formatOf(file);
  const bytes = fs.readFileSync(file);
  const { zip, parts } = await open(bytes, file);
  const fields = [], editFields = [], blockers = [];
  for (const property of PROPERTIES) {
    const xml = parts[property.part];
    const value = xml === null ? '' : locate(xml, property)?.text ?? '';
    if (value !== '') fields.push({ id: property.id, label: property.label, value, category: property.category, editable: true, contentRisk: false, reason: null });
    editFields.push({ id: property.id, label: property.label, value, source: property.part,
      reason: xml === null ? `The document has no ${property.part} part to hold this property.` : null, kind: property.kind });
  }
  const signed = Object.keys(zip.files).some(name => name.startsWith('_xmlsignatures/'));
  if (signed) blockers.push('The document is digitally signed; changing its properties would break the signature. Remove the signature in the original app first.');
  return {
    version: 1, ok: true, format, sourceSha256: sha256(bytes), fields, warnings: [WARNING], blockers,
    credentials: signed ? { status: 'present', detail: 'An Office digital signature is present.' }
      : { status: 'absent', detail: 'No digital signature or Content Credentials were found.' },
    editFields,
  };
}

async function process_(request, editing) {
  const { source, output, expectedSha256 } = request;
  const selected = request.selected ?? [], edits = request.edits ?? {};
  if (typeof source !== 'string' || typeof output !== 'string') throw new Refusal('The request needs a source and an output path.');
  if (path.resolve(source) === path.resolve(output)) throw new Refusal('The output must not replace the source document.');
  if ((request.credentials?.mode ?? 'keep') !== 'keep') throw new Refusal('Only credentials mode "keep" is supported.');
  if (editing ? Object.keys(edits).length === 0 || selected.length > 0 : selected.length === 0 || Object.keys(edits).length > 0)
    throw new Refusal(editing ? 'An edit request needs edits and no selection.' : 'A clean request needs a selection and no edits.');
  const bytes = fs.readFileSync(source);
  if (sha256(bytes) !== String(expectedSha256).toLowerCase()) throw new Refusal('The source changed after inspection. Inspect it again.');
  const before = await inspect(source);
  if (before.blockers.length > 0) throw new Refusal(before.blockers.join('; '));
  const { zip, parts } = await open(bytes, source);
  const changes = editing ? Object.entries(edits) : selected.map(id => [id, '']);
  for (const [id, value] of changes) {
    const property = PROPERTIES.find(p => p.id === id);
    if (!property) throw new Refusal(`Unknown document property: ${id}.`);
    if (typeof value !== 'string') throw new Refusal(`The value for ${property.label} must be text.`);
    if (!editing && !before.fields.some(f => f.id === id)) throw new Refusal(`${property.label} is not present in the document.`);
    if (editing && before.editFields.find(f => f.id === id).reason) throw new Refusal(before.editFields.find(f => f.id === id).reason);
    if (editing && value !== '' && property.kind === 'integer' && !/^\d{1,9}$/.test(value)) throw new Refusal(`${property.label} must be a whole number.`);
    if (editing && value !== '' && property.kind === 'utc-date' &&
      !(/^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(:\d{2}(\.\d+)?)?Z$/.test(value) && !isNaN(Date.parse(value))))
      throw new Refusal(`${property.label} must be a date and time in UTC, e.g. 2026-10-07T12:30:00Z.`);
    parts[property.part] = write(parts[property.part], property, value);
  }
  for (const part of [CORE, APP]) if (parts[part] !== null) zip.file(part, parts[part]);
  const written = await zip.generateAsync({ type: 'nodebuffer', compression: 'DEFLATE' });
  fs.writeFileSync(output, written, { flag: 'wx' });

  // Re-read everything from disk so the checks describe the files as they now are.
  const after = await inspect(output);
  const changed = new Set(changes.map(([id]) => id));
  const original = await JSZip.loadAsync(fs.readFileSync(source));
  const copy = await JSZip.loadAsync(fs.readFileSync(output));
  const names = zip => Object.keys(zip.files).filter(n => !zip.files[n].dir && n !== CORE && n !== APP).sort();
  let partsSame = names(original).join('\n') === names(copy).join('\n');
  for (const name of names(original)) if (partsSame)
    partsSame = Buffer.compare(await original.file(name).async('nodebuffer'), await copy.file(name).async('nodebuffer')) === 0;
  const checks = [
    { name: 'Source unchanged', passed: sha256(fs.readFileSync(source)) === before.sourceSha256, detail: 'The source still has the SHA-256 that was inspected.' },
    editing
      ? { name: 'Edited values saved', passed: changes.every(([id, value]) => after.editFields.find(f => f.id === id)?.value === value), detail: 'Each edited property reads back with its new value.' }
      : { name: 'Selected properties removed', passed: !after.fields.some(f => changed.has(f.id)), detail: 'None of the selected properties is present in the copy.' },
    { name: 'Other properties unchanged', passed: before.fields.filter(f => !changed.has(f.id)).every(f => after.fields.some(a => a.id === f.id && a.value === f.value)), detail: 'Every property that was not chosen keeps its value.' },
    { name: 'Document content unchanged', passed: partsSame, detail: 'Every package part other than docProps/core.xml and docProps/app.xml is byte-identical.' },
  ];
  const result = {
    version: 1, ok: true, sourceSha256: before.sourceSha256, outputSha256: sha256(fs.readFileSync(output)),
    before, after, removedIds: editing ? [] : selected,
    verification: { status: checks.every(c => c.passed) ? 'passed' : 'failed', checks },
  };
  if (editing) result.modifiedValues = Object.fromEntries(changes);
  return result;
}

async function main(argv) {
  const at = argv.indexOf('--request');
  if (at < 0 || !argv[at + 1]) throw new Refusal('Usage: metaclean-documents --request request.json');
  let request;
  try { request = JSON.parse(fs.readFileSync(argv[at + 1], 'utf8').replace(/^\uFEFF/, '')); } catch (e) { throw new Refusal('Could not read the request: ' + e.message); }
  if (request.version !== 1) throw new Refusal('Unsupported request version.');
  switch (request.command) {
    case 'capabilities':
      return { version: 1, ok: true, formats: FORMATS, fields: PROPERTIES.map(p =>
        ({ id: p.id, label: p.label, value: '', category: p.category, editable: true, contentRisk: false, reason: null })) };
    case 'inspect':
      if (typeof request.source !== 'string') throw new Refusal('The request needs a source path.');
      return inspect(request.source);
    case 'clean': return process_(request, false);
    case 'edit': return process_(request, true);
    default: throw new Refusal(`Unknown command: ${request.command}.`);
  }
}

main(process.argv.slice(2)).then(report => {
  process.stdout.write(JSON.stringify(report));
}, error => {
  const message = error instanceof Refusal || error.code === 'ENOENT' || error.code === 'EEXIST' ? error.message : 'Document processing failed: ' + error.message;
  process.stdout.write(JSON.stringify({ version: 1, ok: false, error: { message } }));
  process.exitCode = 1;
});
