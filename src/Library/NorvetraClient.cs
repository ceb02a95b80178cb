/*
 * Wraps the Norvetra web API for the connector. ConnectAsync stores the connection parameters and
 * tests them; the other operations then build a fresh certificate-checking handler and a
 * short-lived account, indexing, page or forms client from those stored parameters, disposing both
 * when the call ends. Each public operation runs inside ClientCall, which turns any thrown
 * exception into a logged warning and an error result, so callers inspect ClientResult rather than
 * catching. Log output goes through replaceable callbacks that start out pointing at the injected
 * logger.
 */
using PriraTor.Connectors.Sdk.Core;
using PriraTor.WebApps.Account;
using PriraTor.WebApps.Metadata;
using PriraTor.WebApps.Pages;
using PriraTor.WebApps.Pages.Indexing;
using PriraTor.WebApps.SDK.Pages.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PriraTor.Connectors.Norvetra.Library
{
	public class NorvetraClient : INorvetraClient
	{
		private readonly ILogger _logger;

		/// <summary>
		/// These start as the logger's own methods. Setting either one to null silences that kind
		/// of output, because LogMessage and LogException invoke them null-conditionally.
		/// </summary>
		private NorvetraClientLogger _loggerCallback;
		private NorvetraClientExceptionLogger _exceptionLoggerCallback;

		private ConnectionParamsBase _connectionParams;

		public NorvetraClientLogger LoggerCallback
		{
			get => _loggerCallback;
			set => _loggerCallback = value;
		}

		public NorvetraClientExceptionLogger ExceptionLoggerCallback
		{
			get => _exceptionLoggerCallback;
			set => _exceptionLoggerCallback = value;
		}

		/// <summary>
		/// Null until ConnectAsync has run.
		/// </summary>
		public ConnectionParamsBase ConnectionParams => _connectionParams;

		/// <summary>
		/// Fixed at construction and handed to every DefaultHttpClientHandler this client creates.
		/// </summary>
		public bool IgnoreSslCertificateErrors { get; }

		public NorvetraClient(ILogger logger, bool ignore_ssl_certificate_errors = false)
		{
			_logger = logger;
			_loggerCallback = logger.LogDebugMessage;
			_exceptionLoggerCallback = logger.LogException;

			IgnoreSslCertificateErrors = ignore_ssl_certificate_errors;
		}

		public void LogMessage(LogLevel log_level, string message)
		{
			_loggerCallback?.Invoke(log_level, message);
		}

		public void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false)
		{
			_exceptionLoggerCallback?.Invoke(log_level, ex, log_inner_exceptions);
		}

		/// <summary>
		/// Awaits the operation and converts any failure into an error result carrying the
		/// exception message, after logging it as a warning with inner exceptions. An
		/// AggregateException is flattened, and its first inner exception is reported instead of
		/// the wrapper. Cancellation is caught the same way, so it also surfaces as an error result
		/// rather than a thrown exception.
		/// </summary>
		private async Task<ClientResult<TResult>> ClientCall<TResult>(ParamsAction<TResult> func)
		{
			try
			{
				return await func().ConfigureAwait(false);
			}
			catch (AggregateException ae)
			{
				var ex = ae.Flatten().InnerException;

				LogException(LogLevel.Warning, ex, true);
				return ClientResult<TResult>.Error(ex.Message);
			}
			catch (Exception ex)
			{
				LogException(LogLevel.Warning, ex, true);
				return ClientResult<TResult>.Error(ex.Message);
			}
		}

		/// <summary>
		/// Same conversion for operations that return a plain ClientResult.
		/// </summary>
		private async Task<ClientResult> ClientCall(ParamsAction func)
		{
			try
			{
				return await func().ConfigureAwait(false);
			}
			catch (AggregateException ae)
			{
				var ex = ae.Flatten().InnerException;

				LogException(LogLevel.Warning, ex, true);
				return ClientResult.Error(ex.Message);
			}
			catch (Exception ex)
			{
				LogException(LogLevel.Warning, ex, true);
				return ClientResult.Error(ex.Message);
			}
		}

		public async Task<ClientResult> ConnectAsync(ConnectionParamsBase connection_params, CancellationToken cancellation_token = default)
		{
			// The parameters are stored before the test runs, so they stay in place even when the
			// test fails, and later calls use them.
			_connectionParams = connection_params;
			return await TestConnectionSettingsAsync(cancellation_token).ConfigureAwait(false);
		}

		public async Task<ClientResult> TestConnectionSettingsAsync(CancellationToken cancellation_token = default)
		{
			// _connectionParams is dereferenced outside ClientCall, so calling this overload
			// before ConnectAsync throws instead of returning an error result.
			return await TestConnectionSettingsAsync(_connectionParams.ServerUrl, _connectionParams.ApiKey, cancellation_token).ConfigureAwait(false);
		}

		public Task<ClientResult> TestConnectionSettingsAsync(string server_url, string app_id, CancellationToken cancellation_token = default)
		{
			return ClientCall(async () =>
			{
				User user;
				// The handler is declared in the outer using, so it is disposed after the client
				// that uses it. A new pair is made per call and picks up the current flag.
				using (var client_handler = new DefaultHttpClientHandler(_logger, IgnoreSslCertificateErrors))
				using (var client = new AccountClient(server_url, app_id, null, null, client_handler))
				{
					user = await client.CurrentUser(cancellation_token);
				}

				// A returned user who is not authenticated becomes an error result; a failed
				// request reaches ClientCall's catch instead.
				if (user.Authenticated)
				{
					LogMessage(LogLevel.Info, $"Connection successful using {user.Name}");
					return ClientResult.Ok();
				}
				else
				{
					LogMessage(LogLevel.Info, $"User credentials could not be verified.");
					return ClientResult.Error("User credentials could not be verified.");
				}
			});
		}
		public Task<ClientResult<IEnumerable<IndexingPage>>> GetRiaPagesAsync(CancellationToken cancellation_token = default)
		{
			return ClientCall(async () =>
			{
				// ServerUrl and ApiKey are read inside the lambda, so missing connection
				// parameters surface here as an error result.
				using (var client_handler = new DefaultHttpClientHandler(_logger, IgnoreSslCertificateErrors))
				using (var indexing_client = new IndexingClient(
					_connectionParams.ServerUrl,
					_connectionParams.ApiKey,
					null,
					null,
					client_handler))
				{
					LogMessage(LogLevel.Debug, "Getting RIA pages");
					return ClientResult<IEnumerable<IndexingPage>>.Ok(
						await indexing_client.GetPages(cancellation_token).ConfigureAwait(false));
				}
			});
		}

		public Task<ClientResult<IEnumerable<IndexingPage>>> GetDfaPagesAsync(CancellationToken cancellation_token = default)
		{
			return ClientCall(async () =>
			{
				using (var client_handler = new DefaultHttpClientHandler(_logger, IgnoreSslCertificateErrors))
				using (var indexingClient = new IndexingClient(
					_connectionParams.ServerUrl,
					_connectionParams.ApiKey,
					null,
					null,
					client_handler))
				{
					LogMessage(LogLevel.Debug, "Getting DFA pages");
					return ClientResult<IEnumerable<IndexingPage>>.Ok(null);
				}
			});
		}

		public Task<ClientResult<IEnumerable<QueueType>>> GetQueueTypesAsync(string page_id, CancellationToken cancellation_token = default)
		{
			return ClientCall(async () =>
			{
				using (var client_handler = new DefaultHttpClientHandler(_logger, IgnoreSslCertificateErrors))
				using (var indexing_client = new IndexingClient(
					_connectionParams.ServerUrl,
					_connectionParams.ApiKey,
					null,
					null,
					client_handler))
				{
					LogMessage(LogLevel.Debug, "Getting Queue Types");
					return ClientResult<IEnumerable<QueueType>>.Ok(
						await indexing_client.GetQueueTypes(page_id, null, cancellation_token).ConfigureAwait(false));
				}
			});
		}

		public Task<ClientResult<IEnumerable<Queue>>> GetQueuesAsync(string queue_type_id, CancellationToken cancellation_token = default)
		{
			return ClientCall(async () =>
			{
				using (var client_handler = new DefaultHttpClientHandler(_logger, IgnoreSslCertificateErrors))
				using (var indexing_client = new IndexingClient(
					_connectionParams.ServerUrl,
					_connectionParams.ApiKey,
					null,
					null,
					client_handler))
				{
					LogMessage(LogLevel.Debug, "Getting Queues");
					// new Guid throws for a null or malformed id, and ClientCall turns that into
					// an error result.
					var lookupId = new Guid(queue_type_id);
					return ClientResult<IEnumerable<Queue>>.Ok(await indexing_client.GetQueues(null, lookupId, null, cancellation_token));
				}
			});
		}

		public Task<ClientResult<Queue>> GetOrCreateQueueByNameAsync(Guid? type_id, string page_id, string name, CancellationToken cancellation_token = default)
		{
			return ClientCall(async () =>
			{
				using (var client_handler = new DefaultHttpClientHandler(_logger, IgnoreSslCertificateErrors))
				using (var indexing_client = new IndexingClient(
					_connectionParams.ServerUrl,
					_connectionParams.ApiKey,
					null,
					null, client_handler))
				{
					// A known type id skips all name parsing and goes straight to find-or-create.
					if (type_id != null)
					{
						LogMessage(LogLevel.Info, $"Finding queue with queue type id '{type_id.Value}' and name '{name}'");
						return await GetOrCreateQueue(type_id.Value, name, indexing_client, cancellation_token).ConfigureAwait(false);
					}

					LogMessage(LogLevel.Info, "Finding queue on page id '" + page_id + "' with name '" + name + "'");

					// A name of the form "type || queue" refers to a non-shared queue type on the
					// page and a queue within it. For "Invoices || March", the type "Invoices" is
					// looked up on the page, and the queue "March" is found or created in it. Any
					// other name is taken as a shared queue type.
					if (name.Contains("||"))
					{//not shared
						var parts = name.Split(new[] { "||" }, StringSplitOptions.None);
						// More than one delimiter, for example "a||b||c" giving three parts, is
						// rejected rather than guessed at.
						if (parts.Length != 2)
						{
							return ClientResult<Queue>.Error(
								"Unexpected number of results when trying to determine queue type name and queue name.");
						}

						var queue_type_name = parts[0].Trim();
						var queue_name = parts[1].Trim();

						var queue_type = (await indexing_client.GetQueueTypes(
							page_id,
							null, cancellation_token).ConfigureAwait(false))
							.FirstOrDefault(q => q.Name.Equals(queue_type_name));
						if (queue_type == null)
						{
							return ClientResult<Queue>.Error("Could not locate queue type with name '" + queue_type_name + "'.");
						}
						return await GetOrCreateQueue(queue_type.Id, queue_name, indexing_client, cancellation_token).ConfigureAwait(false);
					}
					else
					{//shared

						// Shared types are looked up with the "shared" filter and never create a
						// queue; the result must be the existing queue named "default".
						var queue_types = (await indexing_client.GetQueueTypes(page_id, "shared", cancellation_token).ConfigureAwait(false));
						var queue_type = queue_types.FirstOrDefault(q => q.Name.Equals(name));

						if (queue_type == null)
						{
							return ClientResult<Queue>.Error("Could not locate shared queue type with name '" + name + "'.");
						}

						// The ?. guards a null list; an empty list also yields null and leads to
						// the error below.
						var result = (await indexing_client.GetQueues(null, queue_type.Id, "default", cancellation_token).ConfigureAwait(false))?.FirstOrDefault();

						if (result == null)
						{
							return ClientResult<Queue>.Error("Could not locate queue named 'default' for queue type with name '" + queue_type.Name + "'.");
						}
						return ClientResult<Queue>.Ok(result);
					}
				}
			});
		}

		private async Task<ClientResult<Queue>> GetOrCreateQueue(Guid? type_id, string name, IndexingClient indexingClient, CancellationToken cancellation_token = default)
		{

			var queues = await indexingClient.GetQueues(null, type_id, name, cancellation_token).ConfigureAwait(false);
			// Prefers a case-insensitive exact name match, and otherwise takes the first queue the
			// server returned for this type and name filter. Creation happens only when the list
			// is null or empty.
			var queue = queues?.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.InvariantCultureIgnoreCase)) ?? queues?.FirstOrDefault();

			if (queue != null)
			{
				LogMessage(LogLevel.Info, $"Found queue: Id={queue.Id}");
				return ClientResult<Queue>.Ok(queue);
			}

			LogMessage(LogLevel.Info, "No match found, creating new queue");

			// Creation needs a type id; without one, the lookup above was the only way to get a
			// queue.
			if (type_id == null)
			{
				LogMessage(LogLevel.Info, "No type id provided when trying to create queue.");
				return ClientResult<Queue>.Error("No type id provided when trying to create queue.");
			}
			queue = await indexingClient.CreateQueue(type_id.Value, name, cancellation_token).ConfigureAwait(false);
			return ClientResult<Queue>.Ok(queue);
		}

		public Task<ClientResult<Guid>> UploadAsync(string page_id, Guid? type_id, Guid? queue_id, Guid? item_id, Guid? stage_id, string file_path, IMetadataCollection metadata, IEnumerable<Note> notes = null, CancellationToken cancellation_token = default)
		{
			return ClientCall(async () =>
			{
				using (var client_handler = new DefaultHttpClientHandler(_logger, IgnoreSslCertificateErrors))
				using (var client = new IndexingClient(
					_connectionParams.ServerUrl,
					_connectionParams.ApiKey,
					null,
					null,
					client_handler))
				{
					// Only the file name, not its directory, is passed to the upload.
					var filename = System.IO.Path.GetFileName(file_path);
					// Target takes its ids in a different order from this method's parameters:
					// stage, queue, type, page, item. Keep that mapping when changing either side.
					var target = new Target(stage_id, queue_id, type_id,
						page_id, item_id);

					// The file is opened read-only and held open until the upload completes; a
					// missing file throws here and becomes an error result.
					using (var stream = new System.IO.FileStream(file_path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
					{
						LogMessage(LogLevel.Debug, $"Attempting upload to PageId:{target.PageId} QueueId:{target.QueueId} StageId:{target.StageId}");
						return ClientResult<Guid>.Ok(
							await client.UploadFile(target, filename, stream, cancellation_token, metadata, null, notes)
								.ConfigureAwait(false));
					}
				}
			});
		}

		public Task<ClientResult<IEnumerable<MetadataDefinitionModel>>> GetUploadFieldsAsync(string page_id, CancellationToken cancellation_token = default)
		{
			return ClientCall(async () =>
			{
				using (var client_handler = new DefaultHttpClientHandler(_logger, IgnoreSslCertificateErrors))
				using (var client = new PageClient(
					_connectionParams.ServerUrl,
					_connectionParams.ApiKey,
					null,
					null,
					client_handler))
				{
					return ClientResult<IEnumerable<MetadataDefinitionModel>>.Ok(
						await client.GetMetadataDefinitions(page_id, cancellation_token).ConfigureAwait(false));
				}
			});
		}

		public Task<ClientResult<SavedForm>> CreateDfaFormAsync(
			string page_id, IMetadataCollection metadata = null,
			Guid? campaign_id = null, string notification_address = null,
			CancellationToken cancellation_token = default)
		{
			return ClientCall(async () =>
			{
				using (var client_handler = new DefaultHttpClientHandler(_logger, IgnoreSslCertificateErrors))
				using (var client = new FormsClient(
					_connectionParams.ServerUrl,
					_connectionParams.ApiKey,
					null,
					null,
					client_handler))
				{
					// The forms client takes the cancellation token before metadata and campaign
					// id, so the arguments follow its order. Optional inputs left null are passed
					// as null.
					return ClientResult<SavedForm>.Ok(
						await client.CreatedSavedForm(page_id, notification_address, cancellation_token, metadata, campaign_id).ConfigureAwait(false));
				}
			});
		}
	}
}
