/*
 * Admin request body naming the license plan to switch to, plus an optional note.
 */
using GarveRa.Licensing.Contracts;

namespace GarveRa.Core.Contracts.Admin;

public sealed record ChangePlanRequest(LicensePlan Plan, string? Note);
