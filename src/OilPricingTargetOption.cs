/*
 * Describes one selectable oil pricing target as an immutable code, name, kind and oil type.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace MelreVo
{
    public sealed record OilPricingTargetOption(
        string Code,
        string Name,
        string Kind,
        string OilType);
}
