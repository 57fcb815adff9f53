/*
 * Lists four licensing states; Disabled, being zero, is the default value.
 */
namespace Links.Bridge.Licensing;

public enum LicenseState
{
    Disabled,
    Licensed,
    Grace,
    Unlicensed
}
