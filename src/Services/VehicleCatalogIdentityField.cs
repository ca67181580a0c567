/*
 * Five identity fields, valued 0 to 4; Year is the default.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace MelreVo.Services;

public enum VehicleCatalogIdentityField
{
    Year,
    Make,
    Model,
    Engine,
    Drive
}
