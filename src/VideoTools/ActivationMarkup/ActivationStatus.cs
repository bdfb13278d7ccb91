/*
 * Activation outcomes, either set locally or parsed by name from server replies.
 */
namespace ActivationMarkup;

internal enum ActivationStatus
{
    NotFound = 0,
    Invalid = 1,
    Expired = 2,
    Unverified = 3,
    Revoked = 4,
    Offline = 5,
    Valid = 6,
    Activated = 7,
}
