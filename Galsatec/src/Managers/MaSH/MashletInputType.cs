/*
 * Enumerates the value types a Mashlet input may have, including Unknown.
 */
namespace Galsatec.Managers.MaSH
{ 
    public enum MashletInputType
    { 
        Boolean, 
        Number, 
        String,
        Unknown
    }
}
