/*
 * Keeps one object as JSON on disk, with a .bak copy of the previous version. Save writes a
 * uniquely named temporary file and reads it back through the validator. Only when it re-encodes
 * identically does Save call apply and swap the file in, running rollback if the swap fails. Load
 * falls back to the backup when the main file cannot be read or validated.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TourKeys;

// Complete file replay is crash-safe; one JSON object cannot be partially appended safely.
internal sealed class ProfileFile<T> where T : class
{
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes, checked before parsing.
    /// </summary>
    internal const int Limit = 2 * 1024 * 1024;
    private static readonly JsonSerializerOptions json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault };
    private readonly string file;

    public ProfileFile(string path) => file = path;

    internal string Encode(T data) => JsonSerializer.Serialize(data, json);

    private T Decode(string path, Action<T> validate)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length > Limit) throw new InvalidDataException("Profile size limit exceeded.");
        var data = JsonSerializer.Deserialize<T>(stream, json) ?? throw new InvalidDataException("Empty profile.");
        validate(data);
        return data;
    }

    internal T Load(Action<T> validate, Action<string> recovered)
    {
        // Returns null only when neither file exists. A failing backup throws, as does a failing
        // main file with no backup. After a good backup read, the bad file is renamed aside with a
        // random suffix and the backup is copied into its place.
        if (!File.Exists(file) && !File.Exists(file + ".bak")) return null;
        try { return Decode(file, validate); }
        catch (Exception error) when (File.Exists(file + ".bak"))
        {
            var data = Decode(file + ".bak", validate);
            if (File.Exists(file)) File.Move(file, file + ".damaged-" + Guid.NewGuid().ToString("N"));
            File.Copy(file + ".bak", file);
            recovered(error.Message);
            return data;
        }
    }

    internal void Save(T data, Action<T> validate, Action apply, Action rollback)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, data, json);
                stream.Flush(true);
            }
            var readback = Decode(temp, validate);
            // Readback and input are compared by their encodings, which omit default-valued
            // properties.
            if (Encode(readback) != Encode(data)) throw new IOException("Could not verify the saved controls.");
            apply();
            try
            {
                if (File.Exists(file)) File.Replace(temp, file, file + ".bak");
                else File.Move(temp, file);
            }
            catch { rollback(); throw; }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
