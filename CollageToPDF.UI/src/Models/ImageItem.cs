using System.IO;

namespace CollageToPDF.UI.Models;

/// <summary>
/// Imagen cargada en la lista: su ruta y el nombre que se muestra.
/// </summary>
public class ImageItem
{
    public ImageItem(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);
}
