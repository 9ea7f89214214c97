using System;

namespace JalraVex.Models;

/// <summary>
/// One standard metadata field of the panel: stable id, display label, group, wire format shown in
/// Settings, and its getter/setter on the asset.
/// </summary>
public sealed record StandardFieldInfo(string Id, string Label, string Group, string WireFormat,
    Func<MediaAsset, string> Get, Action<MediaAsset, string> Set);
