/*
 * Kinds of audit event; each member has an explicit number, so its value doesn't depend on
 * declaration order.
 */
namespace GarveRa.Domain.Enums;

public enum AuditEventType
{
    ActivationSucceeded = 0,
    ActivationDenied = 1,
    ValidationSucceeded = 2,
    ValidationDenied = 3,
    LicenseCreated = 4,
    LicenseRevoked = 5,
    ActivationsReset = 6,
    Deactivated = 7,
    SuspiciousRequest = 8,
    LicenseDeactivated = 9,
    LicenseReactivated = 10,
    LicensePlanChanged = 11,
}
