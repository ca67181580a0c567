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
/// while the prompt was open.
/// </summary>
internal enum MissingEngineResolutionOutcome
{
    NotRequired,
    NoOptions,
    Dismissed,
    Saved,
    ContextChanged,
    Failed
}
