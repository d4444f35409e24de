namespace CollageToPDF.Core.Models;

/// <summary>
/// Rectangulo de recorte normalizado: X, Y, W y H van de 0 a 1 sobre la imagen.
/// </summary>
public readonly record struct CropRect(float X, float Y, float W, float H)
{
    public static CropRect Full { get; } = new(0f, 0f, 1f, 1f);

    public bool IsFull => this == Full;
}
