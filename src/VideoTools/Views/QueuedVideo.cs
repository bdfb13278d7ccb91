using System.ComponentModel;
using Activation;

namespace VideoTools.Views;

internal sealed class QueuedVideo : INotifyPropertyChanged
{
    public QueuedVideo(string path)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Path { get; }

    public string Name { get; }

    public string Status { get; private set; } = "等待处理";

    public ProcessingResult? Result { get; private set; }

    /// <summary>
    /// Result is set before the event, so a handler that reads it when Status changes sees the new
    /// value.
    /// </summary>
    public void SetStatus(string status, ProcessingResult? result)
    {
        Status = status;
        Result = result;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
    }
}
