/// <summary>
/// Plain data records for a release: its schema number, version and file entries with path, sha256
/// string and size.
/// </summary>
class Entry {
    public string path;
    public string sha256;
    public long size;
}

class Release {
    public int schema;
    public string version;
    public Entry[] files;
}
