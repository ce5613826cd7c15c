using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace IdleOnDuty;

sealed record CustomAppIcon(string Id, string Name);
sealed record AppIconPreferences(string Selected, CustomAppIcon[] CustomIcons);
sealed record AppIconChoice(string Id, string Name, string Preview);
sealed record AppIconSettings(string Selected, AppIconChoice[] Choices);

sealed class AppIconStore(string directory, Func<Icon> defaultIcon) {
    static readonly Dictionary<string, string> BuiltIns = new() {
        ["default"] = "Default", ["chrome"] = "Google Chrome", ["firefox"] = "Mozilla Firefox"
    };
    internal const int MaximumFileBytes = 2 * 1_024 * 1_024;
    readonly string settingsPath = Path.Combine(directory, "appearance.json");
    readonly string iconsDirectory = Path.Combine(directory, "icons");
    AppIconPreferences? preferences;
    AppIconPreferences Preferences => preferences ??= LoadPreferences();

    AppIconPreferences LoadPreferences() {
        try {
            // A missing or oversized settings file falls back to the default choice instead of
            // being parsed.
            if (!File.Exists(settingsPath) || new FileInfo(settingsPath).Length > 16 * 1_024)
                return new("default", []);
            var saved = Json.Read<AppIconPreferences>(File.ReadAllText(settingsPath));
            // Any bad entry, duplicate id, more than 20 icons, or a selection naming no known icon
            // discards the whole saved file rather than keeping part of it.
            if (saved.CustomIcons is null || saved.CustomIcons.Length > 20 ||
                saved.CustomIcons.Any(icon => icon is null || !ValidCustomId(icon.Id) || string.IsNullOrWhiteSpace(icon.Name) || icon.Name.Length > 60) ||
                saved.CustomIcons.Select(icon => icon.Id).Distinct().Count() != saved.CustomIcons.Length ||
                (!BuiltIns.ContainsKey(saved.Selected) && !saved.CustomIcons.Any(icon => icon.Id == saved.Selected)))
                return new("default", []);
            return saved;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException) {
            return new("default", []);
        }
    }

    internal AppIconSettings GetSettings() {
        var choices = new List<AppIconChoice>();
        foreach (var built in BuiltIns)
            choices.Add(new(built.Key, built.Value, Preview(built.Key)));
        // A custom icon whose file is missing or unreadable is left out of the list instead of
        // failing the whole settings view.
        foreach (var icon in Preferences.CustomIcons)
            try { choices.Add(new(icon.Id, icon.Name, Preview(icon.Id))); }
            catch (Exception ex) when (IsImageError(ex)) { }
        // If the selected icon could not be loaded, the default is reported as selected.
        return new(choices.Any(option => option.Id == Preferences.Selected) ? Preferences.Selected : "default", [.. choices]);
    }

    string Preview(string id) {
        using var icon = LoadIcon(id);
        using var bitmap = icon.ToBitmap();
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
    }

    internal Icon LoadSelected() {
        try { return LoadIcon(Preferences.Selected); }
        catch (Exception ex) when (IsImageError(ex)) { return defaultIcon(); }
    }

    Icon LoadIcon(string id) {
        if (id == "default") return defaultIcon();
        if (id is "chrome" or "firefox") {
            using var stream = typeof(AppIconStore).Assembly.GetManifestResourceStream($"icons/{id}.ico") ?? throw new InvalidOperationException("The bundled icon is unavailable.");
            using var bundled = new Icon(stream);
            return (Icon)bundled.Clone();
        }
        // Custom ids must be 32 lowercase hex characters, the form Guid "N" produces, so an id
        // cannot steer the path outside the icons folder.
        if (!ValidCustomId(id) || !Preferences.CustomIcons.Any(icon => icon.Id == id)) throw new InvalidOperationException("Choose an available app icon.");
        return Decode(ReadBounded(CustomPath(id)), ".ico");
    }

    internal void Select(string id) {
        // Loading first ensures an id that cannot be opened is never saved as the selection.
        using var _ = LoadIcon(id);
        Save(Preferences with { Selected = id });
    }

    internal void Add(string path) {
        if (Preferences.CustomIcons.Length >= 20) throw new InvalidOperationException("You can save up to 20 custom icons.");
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".png" or ".ico")) throw new InvalidOperationException("Choose a PNG or ICO image.");
        // The image is fully decoded and re-saved as ICO, so only converted files are kept in the
        // icons folder.
        using var icon = Decode(ReadBounded(path), extension);
        var id = Guid.NewGuid().ToString("N");
        var name = new string(Path.GetFileNameWithoutExtension(path).Where(c => !char.IsControl(c)).Take(60).ToArray());
        if (string.IsNullOrWhiteSpace(name)) name = "Custom icon";
        Directory.CreateDirectory(iconsDirectory);
        var destination = CustomPath(id);
        using (var stream = File.Create(destination)) icon.Save(stream);
        // If saving the list fails, the icon file just written is removed so no orphan is left.
        try { Save(new(id, [.. Preferences.CustomIcons, new(id, name)])); }
        catch { File.Delete(destination); throw; }
    }

    void Save(AppIconPreferences next) {
        Directory.CreateDirectory(directory);
        var temporary = settingsPath + ".tmp";
        // Writing to a temporary file and then replacing keeps the settings whole if the write is
        // interrupted.
        File.WriteAllText(temporary, Json.Write(next));
        File.Move(temporary, settingsPath, true);
        // The cache is updated only after the file is replaced, so memory never shows an unsaved
        // choice.
        preferences = next;
    }

    string CustomPath(string id) => Path.Combine(iconsDirectory, id + ".ico");
    static bool ValidCustomId(string? id) => id is { Length: 32 } && id.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    static bool IsImageError(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or OutOfMemoryException or ExternalException;

    static byte[] ReadBounded(string path) {
        using var stream = File.OpenRead(path);
        // Empty files and files over 2 MB are refused before any bytes are read.
        if (stream.Length is <= 0 or > MaximumFileBytes) throw new InvalidOperationException("Choose an image smaller than 2 MB.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    static Bitmap DecodePng(byte[] bytes, MemoryStream stream) {
        ValidatePngSize(bytes);
        using var image = Image.FromStream(stream, false, true);
        if (image.Width > 1024 || image.Height > 1024) throw new InvalidOperationException("Choose an image no larger than 1024 × 1024 pixels.");
        return new Bitmap(image);
    }

    static void ValidatePngSize(ReadOnlySpan<byte> bytes) {
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        // A PNG must begin with the 8-byte signature followed by an IHDR chunk, whose big-endian
        // width and height sit at bytes 16 and 20; checking these before decoding rejects
        // oversized images without allocating them.
        if (bytes.Length < 24 || !bytes[..8].SequenceEqual(signature) || !bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
            throw new InvalidOperationException("Choose a valid PNG image.");
        var width = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(16, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(20, 4));
        if (width is < 1 or > 1024 || height is < 1 or > 1024)
            throw new InvalidOperationException("Choose an image no larger than 1024 × 1024 pixels.");
    }

    static Bitmap DecodeIco(byte[] bytes, MemoryStream stream) {
        var count = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4, 2));
        // ICO header is reserved 0, type 1, then a little-endian image count; the directory needs
        // 16 bytes per image, so 3 images need at least 6 + 48 = 54 bytes.
        if (bytes[0] != 0 || bytes[1] != 0 || bytes[2] != 1 || bytes[3] != 0 || count is < 1 or > 64 || bytes.Length < 6 + count * 16)
            throw new InvalidOperationException("Choose a valid ICO image.");
        for (var index = 0; index < count; index++) {
            var entry = bytes.AsSpan(6 + index * 16, 16);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(8, 4));
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(12, 4));
            // Each image must start after the directory and end inside the file; the sum is
            // widened to ulong so a huge offset plus size cannot wrap past the bounds check.
            if (size < 24 || offset < 6 + count * 16 || (ulong)offset + size > (ulong)bytes.Length)
                throw new InvalidOperationException("Choose a valid ICO image.");
            var image = bytes.AsSpan((int)offset, (int)size);
            // An entry whose first byte is 137 is an embedded PNG and gets the same header size
            // check; any other entry is read as a bitmap header, whose height counts the icon's
            // image and mask rows together, which is why 512 is allowed against a width of 256.
            if (image[0] == 137) {
                ValidatePngSize(image);
            } else {
                var width = BinaryPrimitives.ReadInt32LittleEndian(image.Slice(4, 4));
                var height = BinaryPrimitives.ReadInt32LittleEndian(image.Slice(8, 4));
                if (width is < 1 or > 256 || height is < 1 or > 512)
                    throw new InvalidOperationException("Choose a valid ICO image.");
            }
        }
        using var icon = new Icon(stream, 64, 64);
        return icon.ToBitmap();
    }

    static Icon Decode(byte[] bytes, string extension) {
        using var stream = new MemoryStream(bytes);
        using var decoded = extension == ".png" ? DecodePng(bytes, stream) : DecodeIco(bytes, stream);
        using var bitmap = new Bitmap(decoded, 64, 64);
        using var ico = new MemoryStream();
        using (var writer = new BinaryWriter(ico)) {
            // One 64x64 32-bit entry at offset 22: a 40-byte bitmap header whose height counts the
            // image and mask rows, the BGRA rows bottom-up, then a clear 1-bit mask of 8 bytes a row.
            const int imageBytes = 40 + 64 * 64 * 4 + 64 * 8;
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
            writer.Write((byte)64); writer.Write((byte)64); writer.Write((short)0); writer.Write((short)1); writer.Write((short)32);
            writer.Write(imageBytes); writer.Write(22);
            writer.Write(40); writer.Write(64); writer.Write(128); writer.Write((short)1); writer.Write((short)32);
            writer.Write(0); writer.Write(imageBytes - 40); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
            for (var y = 63; y >= 0; y--)
                for (var x = 0; x < 64; x++) {
                    var pixel = bitmap.GetPixel(x, y);
                    writer.Write([pixel.B, pixel.G, pixel.R, pixel.A]);
                }
            writer.Write(new byte[64 * 8]);
        }
        return new Icon(new MemoryStream(ico.ToArray()));
    }
}
