namespace Zoominator.App.Models;

public enum CropAspectRatio
{
    Any,
    Square,
    Widescreen
}
