namespace Zoominator.App.Services;

public enum AppTheme
{
    Light,
    Dark
}
