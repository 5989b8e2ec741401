using System.Text.Json;

namespace TelriDex.MetaKit.Core.Common;

/// <summary>
/// Ghi tệp nguyên khối: viết ra tệp tạm cạnh đích rồi đổi tên đè lên — tắt máy giữa chừng không để lại
/// tệp dở dang. Đọc: tệp không có → null; JSON hỏng → JsonException cho caller quyết định.
/// </summary>
public static class AtomicFile
{
    public static T? ReadJson<T>(string path, JsonSerializerOptions options)
    {
        if (!File.Exists(path)) return default;
        // These share flags let a writer rename a new file over this path while it is being read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return JsonSerializer.Deserialize<T>(stream, options);
    }

    public static void WriteJson<T>(string path, T value, JsonSerializerOptions options) =>
        WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, options));

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Each write gets its own temp name. CreateNew fails rather than reuse an existing file.
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flushed to disk before the rename, so the target never names unwritten data.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp is already gone. This only cleans up when the write
            // or move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
