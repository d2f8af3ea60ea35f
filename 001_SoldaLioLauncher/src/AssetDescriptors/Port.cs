namespace AssetDescriptors;

/// <summary>
/// STAND-IN: the reader of the client's hidden sound file name is not part of this source. It
/// decodes nothing: it gives its numbers back as hex text, so the path names no real file and the
/// client's sound file is neither read nor written.
/// </summary>
internal static class Port
{
    internal static int R10(int value) => value;
    internal static int R21(int value) => value;
    internal static int R66(int value) => value;
    internal static int R299(int value) => value;

    internal static string T1(params int[] parts) => string.Concat(parts.Select(part => part.ToString("x2")));
}
