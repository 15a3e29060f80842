/*
 * Plain data carriers for a scene extraction job. They cover the request (source, destination and
 * tuning defaults), the result (scene count and output folder) and a progress report (percent and
 * message).
 */
namespace CalvaVan;

public sealed class SceneExtractionRequest
{
    public string SourceVideoPath { get; init; } = "";
    public string DestinationRoot { get; init; } = "";
    public string FolderName { get; init; } = "";
    public double SceneThreshold { get; init; } = 0.20;
    public double MinimumSceneSeconds { get; init; } = 0.75;
    public double EndTrimSeconds { get; init; } = 0.15;
}

public sealed class SceneExtractionResult
{
    public int SceneCount { get; init; }
    public string OutputFolder { get; init; } = "";
}

public sealed class SceneExtractionProgress
{
    public double Percent { get; init; }
    public string Message { get; init; } = "";
}
