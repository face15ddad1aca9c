/*
 * Data shapes read and written as JSON through Newtonsoft.Json, with each property bound to the
 * key in its JsonProperty attribute. Three root types stand apart: LauncherConfig nests launcher,
 * client, link and news records; ClientManifest lists files with size and SHA-256 text;
 * InstalledState maps string keys to a recorded size, mtime and SHA-256. The classes hold data
 * only and do no reading, writing or checking. Every reference-typed property has an initializer,
 * so a key missing from the JSON leaves a default value, an empty collection or a fresh nested
 * object rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarlaRia.Models;

/// <summary>Remote launcher configuration.</summary>
public class LauncherConfig
{
    /// <summary>
    /// If the JSON has no schema key, this stays 1.
    /// </summary>
    [JsonProperty("schema")]   public int Schema { get; set; } = 1;
    [JsonProperty("launcher")] public LauncherInfo Launcher { get; set; } = new();
    [JsonProperty("client")]   public ClientInfo   Client   { get; set; } = new();
    [JsonProperty("links")]    public LinksInfo    Links    { get; set; } = new();
    [JsonProperty("news")]     public List<NewsItem> News   { get; set; } = new();
}

public class LauncherInfo
{
    [JsonProperty("version")] public string Version { get; set; } = "";
    [JsonProperty("url")]     public string Url     { get; set; } = "";
    /// <summary>
    /// The digest is kept as plain text, and nothing in these models computes or compares it.
    /// </summary>
    [JsonProperty("sha256")]  public string Sha256  { get; set; } = "";
}

public class ClientInfo
{
    /// <summary>
    /// The Name and Exe defaults apply only when the JSON leaves out these keys.
    /// </summary>
    [JsonProperty("name")]        public string Name        { get; set; } = "HTC";
    [JsonProperty("displayName")] public string DisplayName { get; set; } = "Lorsavio Tibia Client";
    [JsonProperty("version")]     public string Version     { get; set; } = "";
    [JsonProperty("exe")]         public string Exe         { get; set; } = "HTC.exe";
    [JsonProperty("manifestUrl")]   public string ManifestUrl   { get; set; } = "";
    [JsonProperty("filesUrl")]      public string FilesUrl      { get; set; } = "";
    [JsonProperty("fullUrl")]       public string FullUrl       { get; set; } = "";
    [JsonProperty("loginUrl")]      public string LoginUrl      { get; set; } = "";
}

public class LinksInfo
{
    [JsonProperty("website")]  public string Website  { get; set; } = "https://lorsavio.com";
    [JsonProperty("news")]     public string News     { get; set; } = "https://lorsavio.com/?news";
    [JsonProperty("discord")]  public string Discord  { get; set; } = "";
    [JsonProperty("coins")]    public string Coins    { get; set; } = "https://lorsavio.com/?subtopic=buycoins";
    [JsonProperty("status")]   public string Status   { get; set; } = "https://lorsavio.com/?subtopic=launcherstatus";
}

public class NewsItem
{
    [JsonProperty("title")]   public string Title   { get; set; } = "";
    [JsonProperty("date")]    public string Date    { get; set; } = "";
    [JsonProperty("summary")] public string Summary { get; set; } = "";
    [JsonProperty("url")]     public string Url     { get; set; } = "";
}

/// <summary>Remote client manifest.</summary>
public class ClientManifest
{
    [JsonProperty("version")] public string Version { get; set; } = "";
    /// <summary>
    /// Each entry carries its own path, so the same path can appear more than once.
    /// </summary>
    [JsonProperty("files")]   public List<ManifestFile> Files { get; set; } = new();
}

public class ManifestFile
{
    [JsonProperty("path")]   public string Path   { get; set; } = "";
    /// <summary>
    /// A missing size deserializes as 0.
    /// </summary>
    [JsonProperty("size")]   public long   Size   { get; set; }
    [JsonProperty("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>Local install tracking — what is currently on disk.</summary>
public class InstalledState
{
    [JsonProperty("version")] public string Version { get; set; } = "";
    /// <summary>
    /// Unlike the manifest's list, entries are keyed by string, so a key can appear only once.
    /// </summary>
    [JsonProperty("files")]   public Dictionary<string, InstalledFile> Files { get; set; } = new();
}

public class InstalledFile
{
    [JsonProperty("size")]   public long   Size   { get; set; }
    /// <summary>
    /// This is a raw long, and these models give no unit for it.
    /// </summary>
    [JsonProperty("mtime")]  public long   MTime  { get; set; }
    [JsonProperty("sha256")] public string Sha256 { get; set; } = "";
}
