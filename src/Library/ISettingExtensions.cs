/*
 * Resolves a setting's value against the context's placeholders; a null setting passes a null
 * value on to the context.
 */
using PriraTor.Connectors.Sdk.Client;

namespace PriraTor.Connectors.Norvetra.Library
{
	public static class ISettingExtensions
	{
		public static string ReplacePlaceholders(this ISetting setting, IContext context)
		{
			return context.ReplacePlaceholders(setting?.Value);
		}
	}
}
