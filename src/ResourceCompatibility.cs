/*
 * Reports whether another plugin's craft-from-chest setting is enabled by reading its
 * configuration through reflection, so the plugin is never referenced at compile time.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ItemPull;

static class ResourceCompatibility
{
    internal const string ValheimPlusId = "org.bepinex.plugins.valheim_plus";
    /// <summary>
    /// Resolved by name through AccessTools; it is null when that plugin isn't loaded, and so are
    /// the property handles that depend on it.
    /// </summary>
    static readonly Type Configuration = AccessTools.TypeByName("ValheimPlus.Configurations.Configuration");
    static readonly PropertyInfo Current = Configuration?.GetProperty("Current");
    static readonly PropertyInfo CraftFromChest = Configuration?.GetProperty("CraftFromChest");
    static readonly PropertyInfo Enabled = CraftFromChest?.PropertyType.GetProperty("IsEnabled");
    static bool warned;

    internal static bool ValheimPlusHandlesResources
    {
        get
        {
            if (Configuration is null)
            {
                return false;
            }
            try
            {
                var value = Current?.GetValue(null);
                var craft = value is null ? null : CraftFromChest?.GetValue(value);
                if (craft is not null && Enabled?.GetValue(craft) is bool enabled)
                {
                    return enabled;
                }
            }
            catch (Exception exception)
            {
                if (!warned)
                {
                    ItemPullPlugin.Instance.Error(exception);
                }
            }
            if (!warned)
            {
                warned = true;
                ItemPullPlugin.Instance.CompatibilityWarning();
            }
            return true;
        }
    }
}
