/*
 * Pairs an oil viscosity string with a quart amount that may be null.
 */
namespace MelreVo;

public sealed record InvoiceOilSpec(string Viscosity, decimal? Quarts);
