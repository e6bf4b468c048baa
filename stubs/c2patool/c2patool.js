#!/usr/bin/env node
// Stand-in for c2patool, written for MetaClean from its one caller (004_MetaCleanCore/src/C2paToolService.cs).
// It does the one call MetaClean makes, `c2patool FILE --settings SETTINGS`: reads the file's C2PA manifest
// store with the npm package @trustnxt/c2pa-ts (JPEG, PNG, HEIC/HEIF and MP3), validates the active
// manifest and prints c2patool's JSON report (active_manifest, manifests keyed by label, validation_status,
// validation_state). A file without a manifest store gives "Error: No claim found" on stderr and exit 1.
// For a format the package cannot read, that answer is given only when the file holds no JUMBF box;
// otherwise it fails with a message. No trust list is consulted, so a sound manifest is "Valid", never "Trusted".
import * as fs from 'node:fs';
import { BMFF, JPEG, MP3, PNG } from '@trustnxt/c2pa-ts/asset';
import { SuperBox } from '@trustnxt/c2pa-ts/jumbf';
import { AssertionLabels, ManifestStore, ValidationResult } from '@trustnxt/c2pa-ts/manifest';

function fail(message, exitCode = 1) {
    process.stderr.write(`Error: ${message}\n`);
    process.exit(exitCode);
}

// Arguments: one input path and --settings FILE (a JSON settings file, as c2patool takes).
let input;
let settingsPath;
for (let i = 2; i < process.argv.length; i++) {
    const arg = process.argv[i];
    if (arg === '--settings') settingsPath = process.argv[++i] ?? fail('--settings needs a file');
    else if (arg.startsWith('-') || input !== undefined) fail(`unsupported argument ${arg}`, 2);
    else input = arg;
}
if (input === undefined) fail('usage: c2patool FILE [--settings SETTINGS]', 2);
if (settingsPath !== undefined) {
    // MetaClean's settings turn off remote manifest and OCSP fetches; the package makes neither, so a
    // readable JSON object is all that is asked of the file.
    try {
        const settings = JSON.parse(fs.readFileSync(settingsPath, 'utf8'));
        if (settings === null || typeof settings !== 'object' || Array.isArray(settings)) throw new Error('not an object');
    } catch (error) {
        fail(`could not load settings ${settingsPath}: ${error.message}`);
    }
}

let data;
try {
    data = new Uint8Array(fs.readFileSync(input));
} catch (error) {
    fail(`could not read ${input}: ${error.message}`);
}

// A JUMBF superbox ("jumb") starts with its description box ("jumd").
function holdsJumbf(bytes) {
    const buffer = Buffer.from(bytes.buffer, bytes.byteOffset, bytes.length);
    for (let i = buffer.indexOf('jumb', 4); i >= 0; i = buffer.indexOf('jumb', i + 1))
        if (buffer.toString('latin1', i + 8, i + 12) === 'jumd') return true;
    return false;
}

const format = [JPEG, PNG, BMFF, MP3].find((type) => type.canRead(data));
if (!format) {
    if (holdsJumbf(data)) fail('this file type holds a JUMBF box, but its manifest store cannot be read here');
    fail('No claim found');
}

let asset;
let store;
try {
    asset = new format(data);
    const jumbf = asset.getManifestJUMBF();
    if (!jumbf) fail('No claim found');
    store = ManifestStore.read(SuperBox.fromBuffer(jumbf));
} catch (error) {
    fail(`could not read the manifest store: ${error.message}`);
}
if (!store.manifests.length) fail('No claim found');

let validation;
try {
    validation = await store.validate(asset);
} catch (error) {
    validation = ValidationResult.fromError(error);
}

// CBOR/JSON values as JSON: byte strings in base64, maps as objects.
function plain(value) {
    if (value instanceof Uint8Array) return Buffer.from(value).toString('base64');
    if (value instanceof Date) return value.toISOString();
    if (value instanceof Map) return Object.fromEntries([...value].map(([k, v]) => [String(k), plain(v)]));
    if (Array.isArray(value)) return value.map(plain);
    if (typeof value === 'bigint') return value.toString();
    if (value && typeof value === 'object')
        return Object.fromEntries(Object.entries(value).map(([k, v]) => [k, plain(v)]));
    return value;
}

// The decoded content of a component's first box (the claim's or an assertion's CBOR/JSON).
function content(component) {
    const box = component?.sourceBox?.contentBoxes?.[0];
    return box && 'content' in box ? plain(box.content) : undefined;
}

function describe(manifest) {
    const claim = content(manifest.claim) ?? {};
    const info = claim.claim_generator_info;
    const assertions = (manifest.assertions?.assertions ?? [])
        // Hash bindings, thumbnails and ingredients are not listed among a manifest's assertions.
        .filter((a) => !AssertionLabels.hardBindings.includes(a.label) && !a.label?.startsWith('c2pa.thumbnail.')
            && !a.label?.startsWith(AssertionLabels.ingredient))
        .map((a) => ({ label: a.fullLabel, data: content(a) }));
    const signature = manifest.signature?.signatureData;
    return {
        claim_generator: claim.claim_generator,
        claim_generator_info: info === undefined || Array.isArray(info) ? info : [info],
        title: claim['dc:title'],
        format: claim['dc:format'],
        instance_id: claim.instanceID,
        assertions,
        signature_info: signature?.certificate && {
            issuer: signature.certificate.issuer,
            cert_serial_number: signature.certificate.serialNumber,
            time: signature.timestamp?.toISOString(),
        },
        label: manifest.label,
    };
}

const failures = validation.statusEntries.filter((entry) => !entry.success)
    .map(({ code, url, explanation }) => ({ code, url, explanation }));
const report = {
    active_manifest: store.getActiveManifest()?.label,
    manifests: Object.fromEntries(store.manifests.map((m) => [m.label, describe(m)])),
    validation_status: failures.length ? failures : undefined,
    validation_state: failures.length ? 'Invalid' : 'Valid',
};
process.stdout.write(JSON.stringify(report, null, 2) + '\n');
