/*
 * Groups a business id, a revision number, a hash string and its loaded bitmap into one positional
 * record whose equality compares each member.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace MelreVo;

public sealed record CachedBusinessBranding(
    int BusinessId,
    long Revision,
    string Sha256,
    BitmapImage Image);
