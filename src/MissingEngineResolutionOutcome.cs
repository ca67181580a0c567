using System.IO;
using System.Net.Http.Json;
using MelreVo.Services;
using MessageBox = global::System.Windows.MessageBox;
using MessageBoxButton = global::System.Windows.MessageBoxButton;
using MessageBoxImage = global::System.Windows.MessageBoxImage;
using MessageBoxResult = global::System.Windows.MessageBoxResult;

namespace MelreVo;

/// <summary>
/// Result of prompting for a missing engine. ContextChanged means the vehicle or order changed
/// while the prompt was open; ActiveOrderChanged names the same outcome. EditorOpened means the
/// prompt was left open for the operator, and OpenOrderUpdateFailed that the engine was saved but
/// the open order could not follow it.
/// </summary>
internal enum MissingEngineResolutionOutcome
{
    NotRequired,
    NoOptions,
    Dismissed,
    Saved,
    ContextChanged,
    Failed,
    EditorOpened,
    OpenOrderUpdateFailed,
    ActiveOrderChanged = ContextChanged
}
