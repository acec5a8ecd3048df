/*
 * Lists the three deployment environments the code can target.
 */
namespace EVMENIX.Civil3D.Common.Environments;

public enum EnvironmentType
{
    Development,
    Staging,
    Production
}
