using System.ComponentModel;

namespace PrinterAgent.Core.Models;

/// <summary>
/// IsUpdateAvailable raises PropertyChanged, since the drivers list binds it one way and the
/// update check sets it after the item is shown.
/// </summary>
public class DriverInfo : INotifyPropertyChanged
{
    private bool _isUpdateAvailable;

    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string? DownloadUrl { get; set; }

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        set
        {
            if (_isUpdateAvailable == value) return;
            _isUpdateAvailable = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUpdateAvailable)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
