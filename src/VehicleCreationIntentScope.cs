/*
 * Groups a server base URL with business and location identifiers into one value-equal record.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace MelreVo;

public sealed record VehicleCreationIntentScope(
    string BaseUrl,
    long BusinessId,
    long LocationId);
