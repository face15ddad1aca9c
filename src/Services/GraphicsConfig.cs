/*
 * Reads and updates one key in a line-based ini file inside the client folder. Read scans for the
 * first line starting with renderBackend and reduces its value to one of the two constants. Write
 * replaces that line or inserts it under a [graphics] section.
 */
using System.IO;

namespace GarlaRia.Services;

/// <summary>Reads and writes renderBackend in the client's config.ini.</summary>
public static class GraphicsConfig
{
    public const string OpenGl = "gl";
    public const string Vulkan = "vulkan";

    private static string IniPath => Path.Combine(ClientManager.ClientDir, "config.ini");

    public static string Read()
    {
        try
        {
            // With no file, or no matching line, the backend is OpenGL.
            if (!File.Exists(IniPath)) return OpenGl;
            foreach (var line in File.ReadAllLines(IniPath))
            {
                var t = line.Trim();
                if (t.StartsWith("renderBackend", StringComparison.OrdinalIgnoreCase))
                    return t.Substring(t.IndexOf('=') + 1).Trim().Equals(Vulkan, StringComparison.OrdinalIgnoreCase) ? Vulkan : OpenGl;
            }
        }
        catch (Exception ex) { ConfigService.Log("config.ini unreadable: " + ex.Message); }
        return OpenGl;
    }

    public static void Write(string backend)
    {
        try
        {
            if (!Directory.Exists(ClientManager.ClientDir)) return; // client not installed yet
            var lines = File.Exists(IniPath) ? File.ReadAllLines(IniPath).ToList() : new List<string>();

            // Only the first matching line is replaced; the rest of the file is written back
            // unchanged.
            int i = lines.FindIndex(l => l.TrimStart().StartsWith("renderBackend", StringComparison.OrdinalIgnoreCase));
            var value = "renderBackend = " + backend;
            if (i >= 0)
                lines[i] = value;
            else
            {
                // Without the key it goes right under an existing [graphics] header; otherwise the
                // header and key are appended at the end.
                int g = lines.FindIndex(l => l.Trim().Equals("[graphics]", StringComparison.OrdinalIgnoreCase));
                if (g >= 0) lines.Insert(g + 1, value);
                else { lines.Add("[graphics]"); lines.Add(value); }
            }
            File.WriteAllLines(IniPath, lines);
        }
        catch (Exception ex) { ConfigService.Log("could not write config.ini: " + ex.Message); }
    }
}
