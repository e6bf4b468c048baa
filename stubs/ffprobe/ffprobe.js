#!/usr/bin/env node
// Stand-in for ffprobe 7+, which no registry here serves (Debian 12's ffprobe 5.1 cannot read HEIF),
// written for MetaClean's one call (004_MetaCleanCore/src/FFprobeService.cs):
//   ffprobe -v error -protocol_whitelist file,pipe -i PATH -show_format -show_streams -of json
// It opens the file with the FFmpeg 8 libraries of the npm package node-av (avformat_open_input and
// avformat_find_stream_info, as ffprobe does) and prints ffprobe's JSON, in ffprobe's names and value
// formats, for the fields FfprobeService.Parse reads: format (filename, nb_streams, format_name,
// start_time, duration, tags) and each stream's index, codec_name, codec_type, width/height, colour
// fields, sample_rate, channels, channel_layout, r_frame_rate, time_base, start_time, duration,
// bits_per_raw_sample, tags and side_data_list (of which only the display matrix is printed).
// An unreadable file gives "PATH: reason" on stderr and exit code 1, as ffprobe does.
'use strict';

function usage(message) {
    process.stderr.write(`ffprobe stand-in: ${message}\n`);
    process.exit(2);
}

const args = { level: 'info', whitelist: null, input: null, format: false, streams: false, writer: 'default' };
for (let i = 2; i < process.argv.length; i++) {
    const arg = process.argv[i];
    const value = () => process.argv[++i] ?? usage(`${arg} needs a value`);
    if (arg === '-v' || arg === '-loglevel') args.level = value();
    else if (arg === '-protocol_whitelist') args.whitelist = value();
    else if (arg === '-i') args.input = value();
    else if (arg === '-show_format') args.format = true;
    else if (arg === '-show_streams') args.streams = true;
    else if (arg === '-of' || arg === '-print_format') args.writer = value();
    else if (!arg.startsWith('-') && args.input === null) args.input = arg;
    else usage(`unsupported argument ${arg}`);
}
if (args.input === null) usage('usage: ffprobe [-v LEVEL] [-protocol_whitelist LIST] -i FILE [-show_format] [-show_streams] -of json');
if (args.writer !== 'json') usage(`only the json writer is supported, not ${args.writer}`);

// Names from FFmpeg's libavutil/pixdesc.c, indexed by the enum value; empty slots have no name.
const PRIMARIES = ['reserved', 'bt709', 'unknown', 'reserved', 'bt470m', 'bt470bg', 'smpte170m', 'smpte240m', 'film',
    'bt2020', 'smpte428', 'smpte431', 'smpte432', , , , , , , , , , 'ebu3213'];
const TRANSFERS = ['reserved', 'bt709', 'unknown', 'reserved', 'bt470m', 'bt470bg', 'smpte170m', 'smpte240m', 'linear',
    'log100', 'log316', 'iec61966-2-4', 'bt1361e', 'iec61966-2-1', 'bt2020-10', 'bt2020-12', 'smpte2084', 'smpte428', 'arib-std-b67'];
const SPACES = ['gbr', 'bt709', 'unknown', 'reserved', 'fcc', 'bt470bg', 'smpte170m', 'smpte240m', 'ycgco', 'bt2020nc',
    'bt2020c', 'smpte2085', 'chroma-derived-nc', 'chroma-derived-cl', 'ictcp', 'ipt-c2', 'ycgco-re', 'ycgco-ro'];
const UNSPECIFIED = 2;

(async () => {
    const av = await import('node-av');
    const levels = { quiet: av.AV_LOG_QUIET, panic: av.AV_LOG_PANIC, fatal: av.AV_LOG_FATAL, error: av.AV_LOG_ERROR,
        warning: av.AV_LOG_WARNING, info: av.AV_LOG_INFO, verbose: av.AV_LOG_VERBOSE, debug: av.AV_LOG_DEBUG, trace: av.AV_LOG_TRACE };
    if (!(args.level in levels)) usage(`unknown log level ${args.level}`);
    av.Log.setLevel(levels[args.level]);

    const ctx = new av.FormatContext();
    ctx.allocContext();
    const options = args.whitelist === null ? null : av.Dictionary.fromObject({ protocol_whitelist: args.whitelist });
    const check = (ret) => {
        if (ret < 0) {
            process.stderr.write(`${args.input}: ${av.FFmpegError.strerror(ret)}\n`);
            process.exit(1);
        }
    };
    check(await ctx.openInput(args.input, null, options));
    check(await ctx.findStreamInfo(null));

    // ffprobe's print_q, print_time and print_duration_time: "N/A" values are left out of its JSON.
    const q = (r) => `${r.num}/${r.den}`;
    const time = (ts, tb, isDuration = false) =>
        ts === av.AV_NOPTS_VALUE || (isDuration && ts === 0n) ? undefined : (Number(ts) * tb.num / tb.den).toFixed(6);
    const name = (table, value) => value === UNSPECIFIED ? undefined : table[value];
    const tags = (dictionary) => {
        const all = dictionary?.getAll() ?? {};
        return Object.keys(all).length > 0 ? all : undefined;
    };

    const output = {};
    if (args.streams) output.streams = ctx.streams.map((stream) => {
        const par = stream.codecpar;
        const native = stream.getNative();
        const s = { index: stream.index };
        if (par.codecId !== av.AV_CODEC_ID_NONE) s.codec_name = av.avGetCodecName(par.codecId) ?? undefined;
        s.codec_type = av.avGetMediaTypeString(par.codecType) ?? undefined;
        if (par.codecType === av.AVMEDIA_TYPE_VIDEO) {
            s.width = par.width;
            s.height = par.height;
            s.color_space = name(SPACES, par.colorSpace);
            s.color_transfer = name(TRANSFERS, par.colorTrc);
            s.color_primaries = name(PRIMARIES, par.colorPrimaries);
        } else if (par.codecType === av.AVMEDIA_TYPE_AUDIO) {
            s.sample_rate = String(par.sampleRate);
            s.channels = par.channels;
            const layout = par.channelLayout;
            if (layout.order !== av.AV_CHANNEL_ORDER_UNSPEC) s.channel_layout = av.avChannelLayoutDescribe(layout) ?? undefined;
        }
        s.r_frame_rate = q(native.rFrameRate);
        s.time_base = q(native.timeBase);
        s.start_time = time(native.startTime, native.timeBase);
        s.duration = time(native.duration, native.timeBase);
        if (par.bitsPerRawSample > 0) s.bits_per_raw_sample = String(par.bitsPerRawSample);
        s.tags = tags(stream.metadata);
        const sides = par.getAllCodedSideData().filter((sd) => sd.type === av.AV_PKT_DATA_DISPLAYMATRIX && sd.data.length >= 36)
            .map((sd) => displayMatrix(sd.data));
        if (sides.length > 0) s.side_data_list = sides;
        return s;
    });
    if (args.format) output.format = {
        filename: args.input, nb_streams: ctx.nbStreams, format_name: ctx.iformat?.name,
        start_time: time(ctx.startTime, { num: 1, den: 1000000 }),
        duration: time(ctx.duration, { num: 1, den: 1000000 }, true),
        tags: tags(ctx.metadata),
    };
    await ctx.closeInput();
    process.stdout.write(JSON.stringify(output, null, 4) + '\n');
})().catch((error) => {
    process.stderr.write(`${args.input}: ${error.message}\n`);
    process.exit(1);
});

// ffprobe prints a display matrix as nine 32-bit integers, three to a line, and the rotation that
// av_display_rotation_get derives from it (0 when the matrix has no scale), as an integer.
function displayMatrix(data) {
    const m = Array.from({ length: 9 }, (_, i) => data.readInt32LE(i * 4));
    let text = '\n';
    for (let row = 0; row < 3; row++)
        text += row.toString(16).padStart(8, '0') + ': ' + m.slice(row * 3, row * 3 + 3).map((v) => ' ' + String(v).padStart(11)).join('') + '\n';
    const fp = (v) => v / 65536;
    const scale0 = Math.hypot(fp(m[0]), fp(m[3]));
    const scale1 = Math.hypot(fp(m[1]), fp(m[4]));
    const rotation = scale0 === 0 || scale1 === 0 ? 0 : -Math.atan2(fp(m[1]) / scale1, fp(m[0]) / scale0) * 180 / Math.PI;
    return { side_data_type: 'Display Matrix', displaymatrix: text, rotation: Math.trunc(rotation) };
}
