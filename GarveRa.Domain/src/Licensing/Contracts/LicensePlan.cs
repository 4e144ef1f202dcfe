using System.Text.Json.Serialization;

namespace GarveRa.Licensing.Contracts;

/// <summary>
/// Tool edition/tier of a commercial license. Serialized by name in JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LicensePlan>))]
public enum LicensePlan
{
    /// <summary>Free/base edition.</summary>
    Free = 0,

    /// <summary>Paid Stripe subscription.</summary>
    Paid = 1,
}
