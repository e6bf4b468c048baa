/*
 * Turns ffprobe's JSON into a MediaProperties value: one MediaStreamProperties per entry of the
 * streams array, plus the container name and duration from the format object. The first video and
 * first audio streams supply the top-level width, height and codecs. Every field is read through
 * the String and Integer helpers.
 */
using System.Globalization;
using System.Text.Json;

namespace MetaClean.Core;

public sealed partial class FfprobeService
{
    /// <summary>Reads ffprobe's -show_format -show_streams JSON: the container, the first video and
    /// audio streams' facts, and every stream's properties.</summary>
    public static MediaProperties Parse(byte[] json)
    {
        // Only JsonException is translated here, so the MetadataException thrown for a non-object
        // root passes through unchanged.
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new MetadataException("ffprobe JSON is not an object");
            // A missing format object leaves format as the default JsonElement, which is still
            // handed to String for format_name and duration below.
            var format = root.TryGetProperty("format", out var f) ? f : default;
            var streams = new List<MediaStreamProperties>();
            if (root.TryGetProperty("streams", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var s in list.EnumerateArray())
                {
                    // When side_data_list is absent or not an array, an empty array is used so the
                    // rotation and display-matrix lookups still run.
                    var side = s.TryGetProperty("side_data_list", out var sd) && sd.ValueKind == JsonValueKind.Array
                        ? sd.EnumerateArray().ToArray() : [];
                    var tags = s.TryGetProperty("tags", out var t) ? t : default;
                    // Rotation comes from the first side-data entry that has one. The stream's
                    // rotate tag is used only when no entry does. The display matrix likewise
                    // comes from the first side-data entry that carries it.
                    streams.Add(new MediaStreamProperties(
                        Integer(s, "index"), String(s, "codec_type"), String(s, "codec_name"), Integer(s, "width"), Integer(s, "height"),
                        String(s, "r_frame_rate"), Integer(s, "bits_per_raw_sample"), String(s, "color_space"),
                        String(s, "color_transfer"), String(s, "color_primaries"),
                        side.Select(x => Integer(x, "rotation")).FirstOrDefault(r => r is not null) ?? Integer(tags, "rotate"),
                        Integer(s, "sample_rate"), Integer(s, "channels"), String(s, "channel_layout"), String(s, "time_base"),
                        String(s, "start_time"), String(s, "duration"),
                        side.Select(x => String(x, "displaymatrix")).FirstOrDefault(m => m is not null)));
                }
            // Only the first stream of each type feeds the container-level facts; with no video
            // stream, width, height and video codec stay null.
            var video = streams.FirstOrDefault(s => s.Type == "video");
            var audio = streams.FirstOrDefault(s => s.Type == "audio");
            // The invariant culture makes "12.345" parse the same under any locale; a missing or
            // unparsable duration gives null.
            double? duration = double.TryParse(String(format, "duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
            return new MediaProperties(String(format, "format_name"), video?.Width, video?.Height, duration, video?.Codec, audio?.Codec, streams);
        }
        catch (JsonException error) { throw new MetadataException("Malformed ffprobe JSON", error); }
    }
}
