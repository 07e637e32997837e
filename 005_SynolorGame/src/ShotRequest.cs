using Synolor.Core.Stage;

namespace Synolor.Game;

/// <summary>A request to render one frame to a PNG, at the reference size or, when given,
/// at a native size.</summary>
public sealed record ShotRequest(StageFrameView View, string OutputPath, (int Width, int Height)? NativeSize);
