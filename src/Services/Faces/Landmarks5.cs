/*
 * Immutable value that holds five SkiaSharp points for one face, each set once from its primary
 * constructor parameter into a get-only property.
 */
using SkiaSharp;

namespace JalraVex.Services.Faces;

/// <summary>The 5 ArcFace reference points of a detected face.</summary>
public readonly struct Landmarks5(SKPoint leftEye, SKPoint rightEye, SKPoint noseTip,
                                  SKPoint leftMouthCorner, SKPoint rightMouthCorner)
{
    /// <summary>
    /// Left and right are kept in the order the constructor receives them; the struct never checks
    /// or swaps them.
    /// </summary>
    public SKPoint LeftEye { get; } = leftEye;
    public SKPoint RightEye { get; } = rightEye;
    public SKPoint NoseTip { get; } = noseTip;
    public SKPoint LeftMouthCorner { get; } = leftMouthCorner;
    public SKPoint RightMouthCorner { get; } = rightMouthCorner;
}
