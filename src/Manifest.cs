namespace EvdeRen;

/// <summary>
/// The update server's manifest.json: the client version and the files it consists of.
/// </summary>
public class Manifest
{
    public string? Version { get; set; }
    public List<PatchFile>? Files { get; set; }
}

/// <summary>
/// One manifest entry: a '/'-separated path relative to the client folder, its size in bytes and
/// its SHA-256 as 64 hex characters.
/// </summary>
public class PatchFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string? Sha256 { get; set; }
}
