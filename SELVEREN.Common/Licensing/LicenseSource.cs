/*
 * The licence environment in use; the tests expect exactly these two values.
 */
namespace SELVEREN.Common.Licensing
{
    public enum LicenseSource
    {
        Production,
        Development
    }
}
