using System.Text.Json.Serialization;

namespace Signal.Server.Services;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseState
{
    Trial,
    Licensed,
    Expired,
    Invalid,
    NoLicense
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseType { Perpetual, Term }

public enum PlanMode { Legacy, Dates, Days }
