/*
 * Lists the three environments: development, staging and production.
 */
namespace EVMENIX.Civil3D.Common.Environments
{
    public enum EnvironmentType { Development, Staging, Production }
}
