/*
 * Immutable album artwork: raw image bytes, their MIME type, and an id defaulting to 0.
 */
namespace ZenreNo.Agent;

public sealed record AlbumArt(byte[] Bytes, string Mime, int Id = 0);
