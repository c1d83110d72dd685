namespace GalneZo.AspNet;

/// <summary>
/// How the site is deployed (configuration key DeployMode): Imaging keeps the organisations, locations and users the
/// pages send; Cloud and Desktop (the offline server) expect them to exist already.
/// </summary>
public enum DeployMode
{
    Imaging,
    Cloud,
    Desktop
}
