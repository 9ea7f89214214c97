namespace JalraVex.Services.Capture;

/// <summary>A video capture device as ffmpeg lists it: the id ffmpeg opens, and its name.</summary>
public sealed record CamDevice(string Id, string Name)
{
    /// <summary>The camera picker shows the record itself, so its text is the name.</summary>
    public override string ToString() => Name;
}
