using OpenCvSharp;

namespace ElbeBex.Scanning;

/// <summary>Uma fonte de digitalizacao.</summary>
public interface IScanSource : IDisposable
{
    /// <summary>
    /// A source is disposable; acquisition returns each page as an OpenCvSharp Mat.
    /// </summary>
    string Name { get; }

    /// <summary>Adquire paginas abortando se <paramref name="ct"/> for cancelado.</summary>
    Task<List<Mat>> AcquireAsync(
        ElbeBex.Settings settings,
        IProgress<string> log,
        CancellationToken ct);
}
