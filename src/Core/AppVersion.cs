/*
 * Fixed version and build numbers; Full reads "Version 2.1 (Build 86)".
 */
namespace BuildingSketcher2.Core;

public static class AppVersion
{
    public const string Version = "2.1";
    public const string Build   = "86";
    public static readonly string Full = $"Version {Version} (Build {Build})";
}
