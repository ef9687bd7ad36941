/// <summary>
/// Holds the installer's expected length, piece size, SHA-512 digest and piece address prefix as
/// constants.
/// </summary>
static class ReleaseInfo {
    public const long Size = 961026294;
    public const int ChunkSize = 20971520;
    public const string Hash = "4rpizJkyqqheoyG+UXnKk1RFRibEUfLtN6FZZvM1M7dhhVNLCzwpKbS1CWzeiOHEHDGbc0oH7TcLKPbUiq1uDQ==";
    public const string Prefix = "https://downloads.example/releases/0.9.80/payload/";
}
