namespace JalraVex.Models;

/// <summary>The content panel's view mode (Edit is the IPTC form).</summary>
public enum DisplayMode { Grid, List, Edit, Full }

/// <summary>Culling flag of an asset.</summary>
public enum PickStatus { None, Pick, Reject }

/// <summary>Library sort field.</summary>
public enum SortField { LastModified, Filename, CaptureDate, ImportDate, FileSize, Rating, Dimensions }

/// <summary>Kind of a library item.</summary>
public enum AssetType { Photo, Video, Document }

/// <summary>Colour label; the order is fixed (menus cast their index).</summary>
public enum ColorLabel { None, Red, Orange, Yellow, Green, Cyan, Blue, Purple, Pink }

/// <summary>C2PA provenance status; stored by number in c2pa-cache.json, so the order is fixed.</summary>
public enum C2paStatus { Unknown, HumanCaptured, AiGenerated, HumanEdited, EditedWithAi, Unverified, Invalid }

/// <summary>Send state of a tray item.</summary>
public enum SendStatus { None, Sending, Sent, Failed }

/// <summary>Crop aspect ratio; Free is 0.</summary>
public enum CropAspectRatio { Free = 0, Original, Rotated, R1x1, R4x3, R3x4, R16x9, R9x16, R3x2, R2x3, R5x4, R4x5 }
