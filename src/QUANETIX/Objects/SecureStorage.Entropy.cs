/*
 * The product-specific entropy part of SecureStorage: SerialNumber is mixed into the DPAPI
 * entropy beside s_additionalEntropy. A placeholder, like ENTROPY_PLACEHOLDER.
 */
namespace QUANETIX.Objects;

partial class SecureStorage
{
    private const string SerialNumber = "SERIAL_NUMBER_PLACEHOLDER";
}
