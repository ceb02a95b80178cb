// Stand-in for the host's connector SDK: setting extensions, written from the calls that src/ makes.
using System;
using System.Globalization;
using PriraTor.Connectors.Sdk.Client;

namespace PriraTor.Connectors.Sdk.Extensions
{
    public static class SettingExtensions
    {
        public static T ValueAs<T>(this ISettingBase setting)
        {
            return (T)Convert.ChangeType(setting.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
