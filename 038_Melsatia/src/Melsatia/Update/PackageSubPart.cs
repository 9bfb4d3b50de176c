/*
 * Names the two parts of a package: summary and dependencies.
 */
namespace Melsatia.Update
{
    internal enum PackageSubPart
    {
        SUMMARY = 0,
        DEPENDENCIES = 1
    }
}
