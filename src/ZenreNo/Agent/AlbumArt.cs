using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using ZenreNo.Agent;
using Windows.Storage.Streams;

namespace ZenreNo.Agent;

/// <summary>
/// Bytes carry the image data and Mime names its format.
/// </summary>
public sealed record AlbumArt(byte[] Bytes, string Mime, int Id = 0);
