/*
 * Pairs a tech account result from first setup with its PIN string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelreVo;

internal sealed record FirstSetupCreatedTech(
    FirstSetupTechResult Account,
    string Pin);
