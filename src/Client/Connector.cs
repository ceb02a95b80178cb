/*
 * Registers this connector's upload and browse actions with the host and defines its
 * connection-level settings. Each action is built with a reference back to this connector so it
 * can ask it for a client. Load hooks an assembly-resolve handler on the current AppDomain and
 * Unload removes it, so the two must be paired. CreateClient validates the connection parameters,
 * builds a client and connects by blocking on the asynchronous connect. It hands the client out
 * only when the connect status reports success.
 */
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Sdk.Client;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PriraTor.Connectors.Norvetra.Client
{
	public class Connector : IConnector
	{
		public string Id { get; } = "PriraTor.WebApps";
		public string DisplayName { get; } = "NORVETRA";
		public string Description { get; } = "NORVETRA Connector";
		public string DocumentationPath { get; } = null;

		public void RegisterActions(IContext context, IConnectorActions actions)
		{
			// Every factory passes this instance, so all registered actions share one connector
			// for CreateClient.
			actions.RegsiterType<Sdk.Client.Actions.IUploadDocument, Actions.DfaUploadProvider>(() => { return new Actions.DfaUploadProvider(this); });
			actions.RegsiterType<Sdk.Client.Actions.IKfiBrowse, Actions.PageKfiBrowse>(() => { return new Actions.PageKfiBrowse(this); });
			actions.RegsiterType<Sdk.Client.Actions.IKfiBrowse, Actions.QueueTypeKfiBrowse>(() => { return new Actions.QueueTypeKfiBrowse(this); });
			actions.RegsiterType<Sdk.Client.Actions.IKfiBrowse, Actions.QueueKfiBrowse>(() => { return new Actions.QueueKfiBrowse(this); });
			actions.RegsiterType<Sdk.Client.Actions.IUploadDocument, Actions.RiaUploadProvider>(() => { return new Actions.RiaUploadProvider(this); });
		}

		public bool SettingDefinitions(IContext context, ISettings setting_definitions)
		{
			return Settings.SettingDefinitions(context, setting_definitions);
		}

		#region IConnector methods

		/// <summary>
		/// Reports success without contacting the server.
		/// </summary>
		ActionResult IConnector.Heartbeat(IContext context)
		{
			return ActionResult.Success;
		}

		ActionResult IConnector.Load(IContext context)
		{
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolve);

			return ActionResult.Success;
		}

		ActionResult IConnector.Unload(IContext context)
		{
			// Removal works with a fresh delegate because delegates compare equal when they share
			// target and method, so this removes the handler added in Load.
			AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(AssemblyResolve);

			return ActionResult.Success;
		}
		#endregion // IConnector methods
		/// <summary>
		/// Connection settings: server address, key and certificate-error flag, plus a hidden form
		/// position.
		/// </summary>
		private class Settings
		{
			private const string FORM_POSITION = "FormPosition";

			public ISetting FormPosition { get; private set; }

			public void Load(ISettings action_settings)
			{
				FormPosition = action_settings[FORM_POSITION];
			}

			public static bool SettingDefinitions(IContext context, ISettings upload_settings)
			{
				upload_settings.AddTextSetting(FORM_POSITION,
												"Form Position",
												"",
												ConnectorTextBoxValidations.None,
												"",
												"",
												"");

				upload_settings.AddTextSetting("ServerUrl",
												"Server Url",
												"Server Url",
												ConnectorTextBoxValidations.None,
												"",
												"",
												"");

				upload_settings.AddTextSetting("ApiKey",
												"Api Key",
												"Api Key",
												ConnectorTextBoxValidations.None,
												"",
												"",
												"");

				// Unlike the text settings, this checkbox uses its display text as its key.
				upload_settings.AddCheckBoxSetting("Ignore SSL Certificate Errors",
													"Ignore SSL Certificate Errors",
													"Ignore SSL Certificate Errors. This can be useful for using Self-Signed certificates",
													"true",
													"false",
													false,
													"",
													"");

				upload_settings[FORM_POSITION].Visible = false;

				return true;
			}


		}

		/// <summary>
		/// Resolves this assembly and sibling "PriraTor.WebApps." assemblies from this assembly's
		/// own folder. Returning null for any other name lets other handlers or the default probing
		/// try.
		/// </summary>
		Assembly AssemblyResolve(Object sender, ResolveEventArgs args)
		{
			// An exact full-name match for this connector's own assembly short-circuits to the
			// already loaded assembly.
			if (args.Name == this.GetType().Assembly.FullName)
			{
				return this.GetType().Assembly;
			}

			// Try and find some of our  dependencies
			AssemblyName name = new AssemblyName(args.Name);

			// Only names with this prefix, compared case-insensitively, are probed next to this
			// assembly; anything else falls through to null.
			if (name.Name.StartsWith("PriraTor.WebApps.", StringComparison.CurrentCultureIgnoreCase))
			{
				var location = this.GetType().Assembly.Location;
				// When the assembly has no file location, the directory is empty and Combine
				// yields a bare file name. For example, "PriraTor.WebApps.Foo" becomes
				// "PriraTor.WebApps.Foo.dll", resolved against the current directory.
				var directory = string.IsNullOrEmpty(location) ? "" : (System.IO.Path.GetDirectoryName(location) ?? "");
				var filename = System.IO.Path.Combine(directory, name.Name + ".dll");

				if (System.IO.File.Exists(filename))
				{
					return Assembly.LoadFrom(filename);
				}
			}

			return null;
		}

		/// <summary>
		/// client stays null on every path except a successful connect.
		/// </summary>
		internal bool CreateClient(IContext context, ConnectionParamsBase connection_params, out INorvetraClient client)
		{
			client = null;

			// Invalid parameters are rejected before any network work, leaving client null.
			if (!ConnectionParamsBase.IsValid(connection_params))
			{
				context.LogDebugMessage(Sdk.Core.LogLevel.Warning, "Connection settings are invalid");

				return false;
			}

			try
			{
				// An unset certificate-error flag counts as false.
				var norvetra_client = new NorvetraClient(context, connection_params.IgnoreSSLCertificateErrors ?? false);

				// Task.Run moves the connect onto a thread-pool thread, so blocking on Result does
				// not wait on the caller's own context. A failure thrown by the connect arrives in
				// the catch below wrapped in an AggregateException.
				var status = Task.Run(() => norvetra_client.ConnectAsync(connection_params, default(CancellationToken))).Result;

				if (status.Success)
				{
					client = norvetra_client;
					context.LogDebugMessage(Sdk.Core.LogLevel.Debug, "Connection successful");

					return true;
				}

				// A connect that completes without success is logged with its error message and
				// falls through to return false.
				context.LogDebugMessage(Sdk.Core.LogLevel.Error, "Unable to connect to server. Status: " + status.ErrorMessage);
			}
			catch (Exception ex)
			{
				context.LogException(Sdk.Core.LogLevel.Warning, ex, false);
				context.LogUserErrorMessage("CreateClient Ex: " + ex.Message);
			}

			return false;
		}
	}
}
