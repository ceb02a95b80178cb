/*
 * Extends the base connection settings with queue, queue-type and stage monikers plus a plain
 * nullable item Guid, built or filled from ISettings or IFieldSet in the same shape as the base
 * class. MergeFrom runs the base merge, then fills each extra property only while it is unset.
 * From sets every property at once and returns an empty instance for null input. ArgumentException
 * is rethrown throughout, but any other exception makes the methods here return null, so callers
 * of MergeFrom must use the returned reference rather than assume the instance comes back.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Extensions;
using System;

namespace PriraTor.Connectors.Norvetra.Library {
    public class ConnectionParamsRia : ConnectionParamsBase {
        #region Setting keywords

        internal const string QUEUE_ID                 = "QueueId";
        internal const string QUEUE_TYPE_ID            = "QueueTypeId";
        internal const string ITEM_ID                  = "ItemId";
        internal const string STAGE_ID                 = "StageId";

        #endregion

        #region Setting properties

        #region Base

        /// <summary>
        /// A moniker counts as unset while its Id is null, and both EqualTo and MergeFrom test the
        /// Id, not the wrapper.
        /// </summary>
        public ItemMonikerGuid QueueId                     { get; set; }
        public ItemMonikerGuid QueueTypeId                 { get; set; }
        /// <summary>
        /// This is a bare Guid? rather than a moniker, so it is parsed with
        /// TryParseGuidAllowingNull and compared by value.
        /// </summary>
        public Guid?           ItemId                      { get; set; }
        public ItemMonikerGuid StageId                     { get; set; }

        #endregion

        #endregion
        
        #region Methods

        /// <summary>
        /// This is an overload, not an override, so calls through a base reference skip the queue,
        /// stage and item checks. Monikers are compared by Id, so a null moniker equals one with a
        /// null Id. ItemId uses nullable Guid equality, where null equals only null.
        /// </summary>
        public bool EqualTo(ConnectionParamsRia connection_info) {
            bool are_equal = base.EqualTo(connection_info);

            are_equal &= QueueId?.Id       == connection_info.QueueId?.Id;
            are_equal &= QueueTypeId?.Id   == connection_info.QueueTypeId?.Id;
            are_equal &= StageId?.Id       == connection_info.StageId?.Id;
            are_equal &= ItemId            == connection_info.ItemId;

            return are_equal;
        }

        /// <summary>
        /// Base properties are merged first, then QueueId, QueueTypeId, ItemId and StageId, each
        /// only while unset.
        /// </summary>
        public new ConnectionParamsRia MergeFrom(IContext context, ISettings action_settings) {

            try {
                // The base merge swallows its own exceptions, so a failure there neither stops
                // this method nor triggers the null return below.
                base.MergeFrom<ConnectionParamsRia>(context, action_settings);

                // Only the following is merged/replaced in Relay Intelligent Agent
                if (QueueId?.Id == null) {
                    if (string.IsNullOrEmpty(action_settings[QUEUE_ID]?.Value) == false) {
                        QueueId = ItemMonikerGuid.DeserialiseOrNull(action_settings[QUEUE_ID].ReplacePlaceholders(context));
                    }
                }

                if (QueueTypeId?.Id == null) {
                    if (string.IsNullOrEmpty(action_settings[QUEUE_TYPE_ID]?.Value) == false) {
                        QueueTypeId = ItemMonikerGuid.DeserialiseOrNull(action_settings[QUEUE_TYPE_ID].ReplacePlaceholders(context));
                    }
                }

                if (ItemId == null) {
                    if (string.IsNullOrEmpty(action_settings[ITEM_ID]?.Value) == false) {
                        // ItemId is parsed from the raw Value with no placeholder replacement,
                        // unlike the monikers around it, so placeholder text reaches the parser
                        // unchanged.
                        ItemId = ItemMonikerGuid.TryParseGuidAllowingNull(action_settings[ITEM_ID]?.Value);
                    }
                }

                if (StageId?.Id == null) {
                    if (string.IsNullOrEmpty(action_settings[STAGE_ID]?.Value) == false) {
                        StageId = ItemMonikerGuid.DeserialiseOrNull(action_settings[STAGE_ID].ReplacePlaceholders(context));
                    }
                }

            } catch (ArgumentException ae) {
                // ArgumentException goes to the caller. Other exceptions return null, although
                // properties filled before the failure stay set on this instance.
                throw ae;
            } catch { return null; }

            return this;
        }

        /// <summary>
        /// Same order and rules as the settings overload. Ignored fields are skipped.
        /// </summary>
        public new ConnectionParamsRia MergeFrom(IFieldSet action_field_set) {

            // Field values are taken as they stand, with no context for placeholder replacement.
            // PageId and the SSL flag are not merged here.
            try {
                base.MergeFrom<ConnectionParamsRia>(action_field_set);

                // Only the following is merged/replaced in Relay Intelligent Agent
                if (QueueId?.Id == null) {
                    if (action_field_set.Fields[QUEUE_ID]?.IsIgnored == false) {
                        if (string.IsNullOrEmpty(action_field_set.Fields[QUEUE_ID]?.Value) == false) {
                            QueueId = ItemMonikerGuid.DeserialiseOrNull(action_field_set.Fields[QUEUE_ID].Value);
                        }
                    }
                }

                if (QueueTypeId?.Id == null) {
                    if (action_field_set.Fields[QUEUE_TYPE_ID]?.IsIgnored == false) {
                        if (string.IsNullOrEmpty(action_field_set.Fields[QUEUE_TYPE_ID]?.Value) == false) {
                            QueueTypeId = ItemMonikerGuid.DeserialiseOrNull(action_field_set.Fields[QUEUE_TYPE_ID].Value);
                        }
                    }
                }

                // ItemId is replaced only while null, so an existing Guid, even Guid.Empty, is
                // kept.
                if (ItemId == null) {
                    if (action_field_set.Fields[ITEM_ID]?.IsIgnored == false) {
                        if (string.IsNullOrEmpty(action_field_set.Fields[ITEM_ID]?.Value) == false) {
                            ItemId =  ItemMonikerGuid.TryParseGuidAllowingNull(action_field_set.Fields[ITEM_ID]?.Value);
                        }
                    }
                }

                if (StageId?.Id == null) {
                    if (action_field_set.Fields[STAGE_ID]?.IsIgnored == false) {
                        if (string.IsNullOrEmpty(action_field_set.Fields[STAGE_ID]?.Value) == false) {
                            StageId = ItemMonikerGuid.DeserialiseOrNull(action_field_set.Fields[STAGE_ID].Value);
                        }
                    }
                }
                
            } catch (ArgumentException ae) {
                // The same split applies: ArgumentException propagates, and anything else yields
                // null even though earlier fields may already be set.
                throw ae;
            } catch { return null; }

            return this;
        }

        #endregion

        #region Static methods

        /// <summary>
        /// ItemId is read only when its key exists, and again without placeholder replacement. The
        /// other settings are indexed directly, and any failure other than an ArgumentException
        /// returns null for the whole object.
        /// </summary>
        public static ConnectionParamsRia From(IContext context, ISettings action_settings) {
            try {
                if (action_settings != null) {
                    var connection_info = new ConnectionParamsRia() {
                        // From the base class...
                        ServerUrl                  = action_settings[SERVER_URL].ReplacePlaceholders(context),
                        ApiKey                     = action_settings[API_KEY   ].ReplacePlaceholders(context),
                        PageId                     = ItemMonikerString.DeserialiseOrNull(action_settings[PAGE_ID].ReplacePlaceholders(context)),
                        IgnoreSSLCertificateErrors = action_settings.Contains(IGNORE_SSL_CERT_ERRORS) ? action_settings[IGNORE_SSL_CERT_ERRORS].ValueAs<bool>() : null,

                        // For Relay Intelligent Agent
                        QueueId                    = ItemMonikerGuid.DeserialiseOrNull(action_settings[QUEUE_ID].ReplacePlaceholders(context)),
                        QueueTypeId                = ItemMonikerGuid.DeserialiseOrNull(action_settings[QUEUE_TYPE_ID].ReplacePlaceholders(context)),
                        ItemId                     = action_settings.Contains(ITEM_ID) ? ItemMonikerGuid.TryParseGuidAllowingNull(action_settings[ITEM_ID]?.Value) : null,
                        StageId                    = ItemMonikerGuid.DeserialiseOrNull(action_settings[STAGE_ID].ReplacePlaceholders(context))
                    };

                    return connection_info;
                }

                // Null settings give an empty instance that fails IsValid.
                return new ConnectionParamsRia();
            } catch (ArgumentException ae) {
                throw ae;
            } catch { return null; }
        }

        /// <summary>
        /// Hides the base factory so callers get a ConnectionParamsRia. Each property is set only
        /// when its field is present and not ignored, and the SSL flag is not read from fields, so
        /// it stays null.
        /// </summary>
        public static new ConnectionParamsRia From(IFieldSet action_field_set) {
            try {
                if (action_field_set != null) {
                    return new ConnectionParamsRia {
                        // From the base class...
                        ServerUrl                  = action_field_set.Fields[SERVER_URL]?.IsIgnored == false ? action_field_set.Fields[SERVER_URL]?.Value : null,
                        ApiKey                     = action_field_set.Fields[API_KEY   ]?.IsIgnored == false ? action_field_set.Fields[API_KEY]?.Value : null,
                        PageId                     = action_field_set.Fields[PAGE_ID   ]?.IsIgnored == false ? ItemMonikerString.DeserialiseOrNull(action_field_set.Fields[PAGE_ID]?.Value) : null,

                        // For Relay Intelligent Agent
                        QueueId                    = action_field_set.Fields[QUEUE_ID  ]?.IsIgnored == false ? ItemMonikerGuid.DeserialiseOrNull(action_field_set.Fields[QUEUE_ID]?.Value) : null,
                        QueueTypeId                = action_field_set.Fields[QUEUE_TYPE_ID]?.IsIgnored == false ? ItemMonikerGuid.DeserialiseOrNull(action_field_set.Fields[QUEUE_TYPE_ID]?.Value) : null,
                        ItemId                     = action_field_set.Fields[ITEM_ID       ]?.IsIgnored == false ? ItemMonikerGuid.TryParseGuidAllowingNull(action_field_set.Fields[ITEM_ID]?.Value) : null,
                        StageId                    = action_field_set.Fields[STAGE_ID      ]?.IsIgnored == false ? ItemMonikerGuid.DeserialiseOrNull(action_field_set.Fields[STAGE_ID]?.Value) : null
                    };
                }

                // A null field set gives an empty instance rather than null.
                return new ConnectionParamsRia();
            } catch (ArgumentException ae) {
                // Argument errors propagate, and any other exception returns null.
                throw ae;
            } catch { return null; }
        }

        #endregion
    }
}
