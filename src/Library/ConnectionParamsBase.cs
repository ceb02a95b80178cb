/*
 * Holds the connection settings shared by the connector's actions (server URL, API key, page
 * moniker and an SSL-error flag), built or filled from either an ISettings collection or an
 * IFieldSet. Values taken from ISettings pass through placeholder replacement against an IContext,
 * while values from IFieldSet are copied as they stand and ignored fields are skipped. The From
 * factories build a fresh instance. The MergeFrom methods only fill properties that are still
 * empty, so values already on the instance win over incoming ones. Subclasses extend each method
 * with their own keys.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Extensions;
using System;

namespace PriraTor.Connectors.Norvetra.Library {
    public class ConnectionParamsBase {
        #region Setting keywords

        /// <summary>
        /// These keys look up values in both ISettings and IFieldSet, so renaming one changes which
        /// stored setting or field is read.
        /// </summary>
        internal const string SERVER_URL               = "ServerUrl";
        internal const string API_KEY                  = "ApiKey";
        internal const string PAGE_ID                  = "PageId";
        internal const string IGNORE_SSL_CERT_ERRORS   = "Ignore SSL Certificate Errors";

        #endregion

        #region Setting properties

        #region Base

        public string           ServerUrl                 { get; set; }
        public string           ApiKey                    { get; set; }
        public ItemMonikerString PageId                    { get; set; }
        /// <summary>
        /// Nullable so a merge can tell "not set" (null) from an explicit false.
        /// </summary>
        public bool?            IgnoreSSLCertificateErrors { get; set; }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Compares only ServerUrl, ApiKey and PageId, so two instances that differ only in
        /// IgnoreSSLCertificateErrors count as equal. connection_info must be non-null because its
        /// members are read directly.
        /// </summary>
        public virtual bool EqualTo(ConnectionParamsBase connection_info) {
            bool are_equal = true;

            are_equal &= ServerUrl == connection_info.ServerUrl;
            are_equal &= ApiKey    == connection_info.ApiKey;
            are_equal &= PageId == connection_info.PageId;

            return are_equal;
        }

        /// <summary>
        /// Fills each property only while it is still empty, testing the raw Value and then storing
        /// the placeholder-replaced text. Any exception is swallowed, so properties merged before
        /// the failure stay set and the rest are left untouched. The result is this cast with as,
        /// which yields null if the instance is not a T.
        /// </summary>
        public virtual T MergeFrom<T>(IContext context, ISettings action_settings) where T : ConnectionParamsBase {
            try {
                if (string.IsNullOrEmpty(ServerUrl)) {
                    if (string.IsNullOrEmpty(action_settings[SERVER_URL]?.Value) == false) {
                        ServerUrl = action_settings[SERVER_URL].ReplacePlaceholders(context);
                    }
                }

                if (string.IsNullOrEmpty(ApiKey)) {
                    if (string.IsNullOrEmpty(action_settings[API_KEY]?.Value) == false) {
                        ApiKey = action_settings[API_KEY].ReplacePlaceholders(context);
                    }
                }

                if (action_settings.Contains(IGNORE_SSL_CERT_ERRORS)) {
                    // ??= keeps a flag already on this instance: null plus a stored true gives
                    // true, while an existing false stays false.
                    IgnoreSSLCertificateErrors ??= action_settings[IGNORE_SSL_CERT_ERRORS].ValueAs<bool>();
                }

                // A moniker whose Id is null counts as unset and is replaced.
                if (PageId?.Id == null) {
                    if (string.IsNullOrEmpty(action_settings[PAGE_ID]?.Value) == false) {
                        PageId = ItemMonikerString.DeserialiseOrNull(action_settings[PAGE_ID]?.ReplacePlaceholders(context));
                    }
                }
            } catch { }

            return this as T;
        }

        /// <summary>
        /// Only ServerUrl and ApiKey are merged here, copied without placeholder replacement. A
        /// missing field gives null through ?., and null == false is false, so it is skipped just
        /// like an ignored field.
        /// </summary>
        public virtual T MergeFrom<T>(IFieldSet action_field_set) where T : ConnectionParamsBase {
            try {
                if (string.IsNullOrEmpty(ServerUrl)) {
                    if (action_field_set.Fields[SERVER_URL]?.IsIgnored == false) {
                        if (string.IsNullOrEmpty(action_field_set.Fields[SERVER_URL]?.Value) == false) {
                            ServerUrl = action_field_set.Fields[SERVER_URL].Value;
                        }
                    }
                }

                if (string.IsNullOrEmpty(ApiKey)) {
                    if (action_field_set.Fields[API_KEY]?.IsIgnored == false) {
                        if (string.IsNullOrEmpty(action_field_set.Fields[API_KEY]?.Value) == false) {
                            ApiKey = action_field_set.Fields[API_KEY].Value;
                        }
                    }
                }
            } catch { }

            return this as T;
        }

        #endregion

        #region Static methods

        /// <summary>
        /// PageId and the SSL flag are not required. Null params give false rather than throwing.
        /// </summary>
        public static bool IsValid(ConnectionParamsBase conn_params) {
            if (conn_params == null) { return false; }

            return string.IsNullOrEmpty(conn_params.ServerUrl) == false &&
                   string.IsNullOrEmpty(conn_params.ApiKey)    == false;
        }

        /// <summary>
        /// PageId is left null here. Any exception, including one from a null action_settings,
        /// produces null instead of a partial instance.
        /// </summary>
        public static ConnectionParamsBase From(IContext context, ISettings action_settings) {
            try {
                var connection_info = new ConnectionParamsBase() {
                    ServerUrl                 = action_settings[SERVER_URL].ReplacePlaceholders(context), 
                    ApiKey                    = action_settings[API_KEY].ReplacePlaceholders(context), 
                    IgnoreSSLCertificateErrors = action_settings.Contains(IGNORE_SSL_CERT_ERRORS) ? action_settings[IGNORE_SSL_CERT_ERRORS].ValueAs<bool>() : null
                };

                return connection_info;
            } catch { 
                return null; 
            }
        }

        /// <summary>
        /// Missing or ignored fields become null, and the SSL flag and PageId stay unset.
        /// </summary>
        public static ConnectionParamsBase From(IFieldSet action_field_set) {
            try {
                return new ConnectionParamsBase {
                    ServerUrl                 = action_field_set.Fields[SERVER_URL]?.IsIgnored    == false ? action_field_set.Fields[SERVER_URL]?.Value : null,
                    ApiKey                    = action_field_set.Fields[API_KEY]?.IsIgnored       == false ? action_field_set.Fields[API_KEY]?.Value    : null
                };
            } catch {
            return null; }
        }

        #endregion
    }
}
