// Stand-in for the config tag ConfigurationManagerAttributes (global, as plugins carry it) and Jotunn's NetworkCompatibility.
using System;

// Read by other mods (Jotunn's config sync, a settings window); nothing here reads it.
public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}

namespace Jotunn.Configs
{
    // Nothing of it is used; src only imports the namespace.
    internal static class NamespaceHolder
    {
    }
}

namespace Jotunn.Utils
{
    // One local peer here, so there is no one to check the mod and its version against.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }

    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }
}
