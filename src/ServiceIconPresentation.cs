/*
 * Maps a service category string to two kinds of icon data for WPF to draw beside category heads:
 * a one-character glyph string from ServiceIcon and a vector path-markup string from
 * ServiceIconGeometry. The two lookups are independent switches with their own key sets.
 * ServiceIcon matches trimmed, lower-cased keys as given, while ServiceIconGeometry first passes
 * the key through NormalizeServiceIconCategory, so hyphenated input matches only there. Neither
 * method holds state, and each returns the same string for the same input. Unmatched categories
 * get a fixed default in each method rather than an empty result, so callers always have something
 * to render.
 */
namespace MelreVo;

/// <summary>
/// Small descriptive service icons used beside BrimeVan's branded POS category
/// heads. Drawing these in WPF avoids shipping another binary asset while giving
/// each row a deliberately neutral, service-specific mark.
/// </summary>
public static class ServiceIconPresentation
{
    /// <summary>
    /// Matches the category after Trim and ToLowerInvariant, so " Oil_Filter " selects the same
    /// glyph as "oil_filter", but hyphens are not converted: "oil-filter" reaches the default arm.
    /// Several categories share one glyph, grouped as filters, fluids and a battery or plug group.
    /// Any key not listed returns the same glyph as "tire_pressure", so the result is never empty.
    /// The key set differs from ServiceIconGeometry's: "plug" groups with battery_service here but
    /// selects the spark plug shape there, so a new category generally needs adding to both
    /// switches. Callers must pass a non-null category, since Trim is called on it directly.
    /// </summary>
    public static string ServiceIcon(string category) =>
        category.Trim().ToLowerInvariant() switch
        {
            "oil_filter" or "engine_air_filter" or "cabin_air_filter"
                or "fuel_filter" or "breather_filter" or "transmission_filter" => "\uE71C",
            "engine_oil" or "brake_fluid" or "transfer_case_fluid"
                or "automatic_transmission_fluid" or "manual_transmission_fluid"
                or "power_steering_fluid" or "differential_fluid" or "clutch_fluid"
                or "washer_fluid" or "coolant_flush" => "\uE9CE",
            "battery_service" or "plug" => "\uE945",
            "tire_pressure" => "\uE90F",
            "wiper_blade" => "\uE8B7",
            "inspection" => "\uE73E",
            _ => "\uE90F"
        };

    /// <summary>
    /// Neutral, descriptive WPF icons for equivalent clean, turn, drive and
    /// reset services. Branding remains in surrounding surfaces; the icon
    /// identifies the service family without implying a particular product.
    /// </summary>
    public static string ServiceIconGeometry(string? category) =>
        NormalizeServiceIconCategory(category ?? "") switch
        {
            // Distinct drop-profile underbody shield (not a badge/circle): a lower lip plus two stud tabs.
            "skid_plate_removal" or "skid_plate" =>
                "M10 34 H38 L44 42 H8 Z " +
                "M16 24 H32 L38 34 H10 Z " +
                "M18 18 H30 M18 42 L14 50 M34 42 L38 50 M22 29 H30",
            "shop_service_fee" or "fee" =>
                "M14 7 H34 C36 7 38 9 38 11 V41 L32 38 L26 41 L20 38 L14 41 Z " +
                "M18 16 H30 M18 22 H30 M24 14 V32 " +
                "M20 28 C20 32 28 32 28 28 C28 24 20 26 20 21 C20 16 27 16 28 20",
            "oil_change" or "engine_oil" or "oil"
                or "oil_product" or "viscosity" =>
                "M9 21 H30 L36 27 V36 H9 Z M13 21 V14 H24 L30 21 " +
                "M36 24 L42 20 M40 31 C40 31 43 34 43 37 C43 40 41 42 38 42 C35 42 33 40 33 37 C33 34 36 31 36 31",
            "oil_filter" or "filter_product" =>
                "M13 12 C13 8 35 8 35 12 V37 C35 42 13 42 13 37 Z " +
                "M13 12 C13 16 35 16 35 12 M21 11 C21 9.5 27 9.5 27 11 C27 12.5 21 12.5 21 11 " +
                "M19 20 V35 M24 21 V37 M29 20 V35",
            "air_filter" or "engine_air_filter" or "engine_filter" =>
                "M8 14 H40 V34 H8 Z M14 14 V34 M20 14 V34 M26 14 V34 M32 14 V34 M38 14 V34",
            "cabin_air_filter" or "cabin_filter" =>
                "M8 15 H40 V35 H8 Z M13 21 H35 M13 27 H35 M13 33 H35 " +
                "M15 10 C21 7 27 7 33 10 M12 10 C9 10 8 11 8 13 M36 10 C39 10 40 11 40 13",
            "wiper_blade" or "wiper_blades" or "wipers" =>
                "M7 34 C11 20 37 20 41 34 M12 34 H36 M24 34 L34 17 M28 21 L39 13",
            "fuel_filter" =>
                "M6 24 H16 M32 24 H42 " + // fuel-flow ports
                "M16 16 H32 C34 16 36 18 36 20 V28 C36 30 34 32 32 32 H16 C14 32 12 30 12 28 V20 C12 18 14 16 16 16 Z " +
                "M19 20 H29 M19 28 H29", // element
            "pcv" or "pcv_valve" =>
                "M12 24 H36 M17 16 H31 V32 H17 Z " + // PCV valve body
                "M21 11 H27 M21 37 H27 " + // ventilation ports
                "M14 20 H34 M14 28 H34",
            "breather_filter" =>
                "M24 8 C32 8 39 14 39 24 C39 34 32 40 24 40 C16 40 9 34 9 24 C9 14 16 8 24 8 Z " + // breather cap profile
                "M14 24 H34 M17 17 L31 31 M31 17 L17 31 M24 12 V36", // breather element
            "transmission_filter" =>
                "M10 15 H38 L42 22 V34 H6 V22 Z M10 15 L6 22 M38 15 L42 22 " + // transmission pan
                "M13 25 H35 M16 31 H32", // internal filter mesh
            "serpentine_belt" or "belt" =>
                "M14 18 C8 24 9 35 18 39 C28 44 42 33 36 22 C31 12 20 10 14 18 Z " +
                "M19 21 C24 16 32 18 33 25 C34 32 25 37 18 33 C13 29 14 24 19 21 Z",
            "spark_plug" or "spark_plug_plug" or "plug" =>
                "M29 6 L37 14 M24 10 L34 20 L27 27 L31 31 L20 42 L22 30 L14 26 Z " +
                "M19 18 L27 26 M22 15 L30 23",
            "fitting" or "hardware" =>
                "M33 7 C29 7 26 10 26 14 C26 15 26 16 27 17 L12 32 C10 34 10 38 13 40 C16 43 20 42 22 39 L37 24 C38 25 39 25 40 25 C44 25 47 22 47 18 C47 16 46 14 45 13 L39 19 L35 15 L41 9 C39 8 36 7 33 7 Z",
            "catalog_part" or "motorcraft_part" or "part" =>
                "M10 14 L24 7 L38 14 V34 L24 41 L10 34 Z M10 14 L24 21 L38 14 M24 21 V41 M16 26 H22 M26 26 H32",
            "brake_fluid" =>
                "M24 7 C18 15 14 21 14 27 C14 34 18 39 24 39 C30 39 34 34 34 27 C34 21 30 15 24 7 Z " + "M17 35 C20 39 28 40 31 35 M10 15 C8 18 7 22 7 25 C7 33 13 40 21 42 M38 15 C40 18 41 22 41 25 C41 33 35 40 27 42",
            "power_steering_fluid" =>
                "M39 24 C39 32 32 39 24 39 C16 39 9 32 9 24 C9 16 16 9 24 9 C32 9 39 16 39 24 Z " + "M28 24 C28 26 26 28 24 28 C22 28 20 26 20 24 C20 22 22 20 24 20 C26 20 28 22 28 24 Z M10 22 H38 M24 28 V39 M15 23 L24 28 L33 23",
            "differential_fluid" =>
                "M24 14 C29 14 34 19 34 24 C34 29 29 34 24 34 C19 34 14 29 14 24 C14 19 19 14 24 14 Z " +
                "M27 24 C27 26 26 27 24 27 C22 27 21 26 21 24 C21 22 22 21 24 21 C26 21 27 22 27 24 Z " +
                "M24 6 V11 M24 37 V42 M6 24 H11 M37 24 H42 M10 10 L14 14 M34 34 L38 38 " +
                "M38 10 L34 14 M14 34 L10 38",
            "transfer_case_fluid" =>
                "M13 13 C13 16 11 18 8 18 C5 18 3 16 3 13 C3 10 5 8 8 8 C11 8 13 10 13 13 Z " +
                "M45 13 C45 16 43 18 40 18 C37 18 35 16 35 13 C35 10 37 8 40 8 C43 8 45 10 45 13 Z " +
                "M13 35 C13 38 11 40 8 40 C5 40 3 38 3 35 C3 32 5 30 8 30 C11 30 13 32 13 35 Z " +
                "M45 35 C45 38 43 40 40 40 C37 40 35 38 35 35 C35 32 37 30 40 30 C43 30 45 32 45 35 Z " +
                "M13 13 H35 M8 18 V30 M40 18 V30 M13 35 H35 M24 13 V35",
            "clutch_fluid" =>
                "M17 8 H31 M24 8 V30" + " M19 30 H29 V38 H16 V34 H19 Z M33 15 C39 21 39 31 33 37 M15 15 C9 21 9 31 15 37",
            "automatic_transmission_fluid" =>
                "M24 7 C18 15 14 21 14 27 C14 34 18 39 24 39 C30 39 34 34 34 27 C34 21 30 15 24 7 Z " + "M18 26 H30 M20 31 H28 M24 18 V35",
            "manual_transmission_fluid" =>
                "M24 7 C18 15 14 21 14 27 C14 34 18 39 24 39 C30 39 34 34 34 27 C34 21 30 15 24 7 Z " +
                "M19 20 H29 M19 20 V32 M29 20 V32 M19 26 H29",
            "radiator_service" or "coolant_flush" or "coolant"
                or "coolant_radiator_service" =>
                "M11 13 H37 V35 H11 Z " + "M16 13 V35 M22 13 V35 M28 13 V35 M34 13 V35 M8 18 H11 M37 18 H40 M8 30 H11 M37 30 H40 M18 40 C21 43 27 43 30 40",
            "washer_fluid" =>
                "M8 34 C12 20 36 20 40 34 M14 34 H34 M24 34 L30 19 M18 15 L16 11 M24 14 L24 9 M30 15 L32 11",
            "brake_replacement" or "brake_service" =>
                "M24 8 C33 8 40 15 40 24 C40 33 33 40 24 40 C15 40 8 33 8 24 C8 15 15 8 24 8 Z M29 24 C29 27 27 29 24 29 C21 29 19 27 19 24 C19 21 21 19 24 19 C27 19 29 21 29 24 Z " +
                "M34 12 L40 18 M14 36 L8 30 M8 18 L14 12 M40 30 L34 36",
            "battery_service" or "battery" =>
                "M10 17 H38 V34 H10 Z M17 13 H21 V17 M27 13 H31 V17 M15 25 H21 M18 22 V28 M27 25 H33",
            "lug_torque" or "tire_pressure" or "tire_pressure_lug_torque" =>
                "M24 8 C33 8 40 15 40 24 C40 33 33 40 24 40 C15 40 8 33 8 24 C8 15 15 8 24 8 Z M17 31 C19 27 21 25 24 25 C27 25 29 27 31 31 " +
                "M24 25 L31 17 M14 24 H18 M30 24 H34",
            "inspection" =>
                "M16 8 H32 V40 H16 Z M20 8 C20 5 28 5 28 8 M20 16 H28 M20 22 H30 M19 31 L23 35 L31 25",
            _ => ServiceIconGeometry("fitting")
        };

    /// <summary>
    /// Produces the lookup key for ServiceIconGeometry. Null becomes empty, surrounding whitespace
    /// is removed, letters are lower-cased invariantly and every hyphen becomes an underscore, so "
    /// Skid-Plate " and "skid_plate" both select the skid plate path. An empty or unrecognized key
    /// reaches the default arm, which calls ServiceIconGeometry again with "fitting". Because
    /// "fitting" is a listed key, that recursion stops after one extra call and the caller receives
    /// the hardware path. Case labels must therefore be written in lower case with underscores, or
    /// they can never match.
    /// </summary>
    private static string NormalizeServiceIconCategory(string category) =>
        (category ?? "").Trim().ToLowerInvariant().Replace("-", "_", StringComparison.Ordinal);
}
