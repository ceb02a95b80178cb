using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.WebApps.Metadata;
using PriraTor.WebApps.Pages;
using PriraTor.WebApps.Pages.Indexing;
using PriraTor.WebApps.SDK.Pages.Forms;

namespace PriraTor.Connectors.Norvetra.Library
{
    /// <summary>
    /// Callback shape for the client to report log messages with format arguments.
    /// </summary>
    public delegate void NorvetraClientLogger(LogLevel log_level, string message, params object[] args);

    /// <summary>
    /// Callback shape for the client to report exceptions, optionally with inner exceptions.
    /// </summary>
    public delegate void NorvetraClientExceptionLogger(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);

    /// <summary>
    /// Async client for the remote indexing service; every call returns a ClientResult carrying
    /// success, value and error message instead of the caller having to catch failures.
    /// </summary>
    public interface INorvetraClient
    {
        /// <summary>
        /// Set by the host so client log output reaches the host's log.
        /// </summary>
        NorvetraClientLogger LoggerCallback { get; set; }

        NorvetraClientExceptionLogger ExceptionLoggerCallback { get; set; }

        /// <summary>
        /// Returns the connection params object
        /// </summary>
        ConnectionParamsBase ConnectionParams { get; }

        /// <summary>
        /// Logs a messsage
        /// </summary>
        /// <param name="log_level">LogLevel to use</param>
        /// <param name="message">Message to write</param>
        void LogMessage(LogLevel log_level, string message);

        /// <summary>
        /// Logs an exception object
        /// </summary>
        /// <param name="log_level">LogLevel to use</param>
        /// <param name="ex">Exception to write</param>
        /// <param name="log_inner_exceptions">Log inner exceptions in the exception object</param>
        void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);

        /// <summary>
        /// Connect to Prirator/Norvetra.Api service
        /// </summary>
        /// <param name="connection_params">ConnectionParams object</param>
        /// <returns>void</returns>
        Task<ClientResult> ConnectAsync(ConnectionParamsBase connection_params,
            CancellationToken cancellation_token = default(CancellationToken));

        /// <summary>
        /// Tests the connection settings
        /// </summary>
        /// <returns></returns>
        Task<ClientResult> TestConnectionSettingsAsync(CancellationToken cancellation_token = default(CancellationToken));

        /// <summary>
        /// Tests the given connection settings
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="serverUrl">Server Url</param>
        /// <returns></returns>
        Task<ClientResult> TestConnectionSettingsAsync(string serverUrl, string appId,
            CancellationToken cancellation_token = default(CancellationToken));

        /// <summary>
        /// Gets all RIA Pages the current connection has access to
        /// </summary>
        /// <returns>ClientResult</returns>
        Task<ClientResult<IEnumerable<IndexingPage>>> GetRiaPagesAsync(CancellationToken cancellation_token = default(CancellationToken));

        /// <summary>
        /// Gets all RIA Queue Types for the given Page
        /// </summary>
        /// <param name="page_id">Identifier of the Page</param>
        /// <returns>ClientResult</returns>
        Task<ClientResult<IEnumerable<QueueType>>> GetQueueTypesAsync(string page_id,
            CancellationToken cancellation_token = default(CancellationToken));

        /// <summary>
        /// Gets all Queues for the given Queue Type
        /// </summary>
        /// <param name="type_id">Identifier of the Queue Type</param>
        /// <returns>ClientResult</returns>
        Task<ClientResult<IEnumerable<Queue>>> GetQueuesAsync(string type_id,
            CancellationToken cancellation_token = default(CancellationToken));

        /// <summary>
        /// Gets or Creates a queue by name.
        /// If no matching queue is found for the given name and queue type
        /// and additionally a page id is supplied then the queue will
        /// be created.
        /// </summary>
        /// <param name="type_id">Queue Type, Id or null</param>
        /// <param name="page_id">Name of the page, Id or null</param>
        /// <param name="name">Name of the queue</param>
        /// <returns></returns>
        Task<ClientResult<Queue>> GetOrCreateQueueByNameAsync(Guid? type_id, string page_id, string name,
            CancellationToken cancellation_token = default(CancellationToken));

        /// <summary>
        /// Uploads the document to the given queue
        /// </summary>
        /// <param name="page_id">Page Id</param>
        /// <param name="type_id">Queue Type</param>
        /// <param name="queue_id">Queue</param>
        /// <param name="item_id">Item</param>
        /// <param name="file_path">File path of the document to upload</param>
        /// <param name="metadata">IMetadataCollection object</param>
        /// <param name="notes">Collection of Notes</param>
        /// <param name="stage_id">Workflow Stage Id</param>
        /// <returns>ClientResult of DocumentId</returns>
        Task<ClientResult<Guid>> UploadAsync(string page_id, Guid? type_id, Guid? queue_id, Guid? item_id, Guid? stage_id,
            string file_path, IMetadataCollection metadata, IEnumerable<Note> notes = null, CancellationToken cancellation_token = default(CancellationToken));

        /// <summary>
        /// Gets the Upload Fields for the given Page
        /// </summary>
        /// <param name="page_id">Identifier of the Page</param>
        /// <returns>ClientResult</returns>
        Task<ClientResult<IEnumerable<MetadataDefinitionModel>>> GetUploadFieldsAsync(string page_id,
            CancellationToken cancellation_token = default(CancellationToken));

        /// <summary>
        /// Creates a new Data Form Anywhere SavedForm
        /// </summary>
        /// <param name="page_id">Identifier of the Page</param>
        /// <param name="metadata">Metadata collection</param>
        /// <param name="campaign_id">Campaign Id option</param>
        /// <param name="notification_address">Notification address for QR Code</param>
        /// <param name="cancellation_token">CancellationToken</param>
        /// <returns>ClientResult</returns>
        Task<ClientResult<SavedForm>> CreateDfaFormAsync(string page_id, IMetadataCollection metadata = null, Guid? campaign_id = default(Guid?),
            string notification_address = null, CancellationToken cancellation_token = default(CancellationToken));
    }
}
