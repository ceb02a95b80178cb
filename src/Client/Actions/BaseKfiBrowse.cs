/*
 * Supplies the shared behavior of this connector's browse-type field actions. Each reports itself
 * as a browse field with no hidden data, and none returns a value list directly. ShowBrowseDialog
 * first has the subclass create its settings type (GenerateSettings) and loads it from the field
 * settings. It then builds connection parameters and asks the connector for a connected client.
 * Finally it passes the settings and client to the subclass's ShowWindow, which fills the display
 * and hidden lists. Any exception along that chain is logged and returned as Failure.
 */
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using System;
using System.Collections.Generic;

namespace PriraTor.Connectors.Norvetra.Client.Actions
{
	public abstract class BaseKfiBrowse : IKfiBrowse
	{
		/// <summary>
		/// The owning connector, set once in the constructor; ShowBrowseDialog relies on it to
		/// create and connect the client.
		/// </summary>
		internal readonly Connector _connector;

		public BaseKfiBrowse(Connector connector)
		{
			_connector = connector;
		}

		public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
		{
			returns_hidden_data = false;

			return ActionResult.Success;
		}

		/// <summary>
		/// Returns NotSupported without touching either list; ShowBrowseDialog is the path in this
		/// class that fills them.
		/// </summary>
		public ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
		{
			return ActionResult.NotSupported;
		}

		public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
		{
			field_type = KfiFieldTypes.Browse;

			return ActionResult.Success;
		}

		public virtual bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
		{
			return BaseKfiSettings.BaseSettingDefinitions(context, kfi_field_settings);
		}

		/// <summary>
		/// The default reads only the connection settings and ignores the loaded field settings;
		/// overrides receive both in case a field changes how it connects.
		/// </summary>
		protected virtual ConnectionParamsBase GetConnectionParams(IContext context, BaseKfiSettings settings, ISettings connection_settings, ISettings kfi_field_settings)
		{
			return ConnectionParamsBase.From(context, connection_settings);
		}

		/// <summary>
		/// Load must run on the object from GenerateSettings, because the subclass picks the
		/// concrete type and an overridden Load there can read more keys.
		/// </summary>
		protected virtual BaseKfiSettings GetSettings(IContext context, ISettings kfi_field_settings)
		{
			var settings = GenerateSettings();

			settings.Load(context, kfi_field_settings);

			return settings;
		}

		protected abstract ActionResult ShowWindow(IContext context, BaseKfiSettings settings, INorvetraClient client, List<string> display_values, List<string> hidden_values);

		protected abstract BaseKfiSettings GenerateSettings();

		public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
		{
			try
			{
				var settings = GetSettings(context, kfi_field_settings);

				var connection_params = GetConnectionParams(context, settings, connection_settings, kfi_field_settings);

				// CreateClient has already logged why it failed, so only Failure is returned here.
				if (!_connector.CreateClient(context, connection_params, out INorvetraClient norvetra_client))
				{
					return ActionResult.Failure;
				}

				return ShowWindow(context, settings, norvetra_client, display_values, hidden_values);
			}
			catch (Exception ex)
			{
				// Logged twice: once as an exception for diagnostics and once as a message the
				// user sees.
				context.LogException(Sdk.Core.LogLevel.Warning, ex, false);
				context.LogUserErrorMessage("ShowBrowseDialog Ex: " + ex.Message);

				return ActionResult.Failure;
			}
		}

		/// <summary>
		/// Field-level settings common to every browse action; subclasses extend them by overriding
		/// the virtual Load.
		/// </summary>
		public class BaseKfiSettings
		{
			public const string FORM_POSITION = "FormPosition";

			public ISetting FormPosition { get; private set; }

			public virtual void Load(IContext context, ISettings action_settings)
			{
				FormPosition = action_settings[FORM_POSITION];
			}

			public static bool BaseSettingDefinitions(IContext context, ISettings kfi_field_settings)
			{
				kfi_field_settings.AddTextSetting(BaseKfiBrowse.BaseKfiSettings.FORM_POSITION,
												"Form Position",
												"",
												ConnectorTextBoxValidations.None,
												"",
												"",
												"");

				// The form position is stored with the field but hidden from the settings editor.
				kfi_field_settings[BaseKfiBrowse.BaseKfiSettings.FORM_POSITION].Visible = false;

				return true;
			}
		}
	}
}
