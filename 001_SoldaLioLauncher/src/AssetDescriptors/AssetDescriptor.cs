/*
 * Holds one accepted encrypted asset's path, key and content ids, and hex SHA-256 digests.
 */
namespace AssetDescriptors;

internal sealed record AssetDescriptor(
    string Path,
    string KeyId,
    string ContentId,
    string CipherSha,
    string PlainSha,
    string KeySha);
