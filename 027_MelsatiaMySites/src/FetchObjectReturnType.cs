/*
 * Lists two fetch result kinds; HTML has underlying value zero, DEP one.
 */
namespace Melsatia.MySites
{
    public enum FetchObjectReturnType
    {
        HTML,
        DEP
    }
}
