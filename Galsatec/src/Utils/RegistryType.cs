/*
 * Enumerates the registry targets HKCU, HKLM and HKUser that registry helpers choose between.
 */
namespace Galsatec.Utils
{
    enum RegistryType
    {
        HKCU,
        HKLM,
        HKUser
    }
}
