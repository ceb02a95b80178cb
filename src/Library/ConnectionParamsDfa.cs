/*
 * Extends the base connection settings with a campaign moniker and a notification address, built
 * or filled from ISettings or IFieldSet. The MergeFrom overloads run the base merge first, then
 * fill the two extra properties only while they are empty. The From factories set every property
 * at once and return an empty instance, not null, when given null input. Each method here rethrows
 * ArgumentException but swallows other exceptions, unlike the base methods, which swallow all of
 * them.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Extensions;
using System;

namespace PriraTor.Connectors.Norvetra.Library {
    public class ConnectionParamsDfa : ConnectionParamsBase {
        #region Setting keywords

        internal const string CAMPAIGN_ID           = "CampaignId";
        internal const string NOTIFICATION_ADDRESS  = "NotificationAddress";

        #endregion

        #region Setting properties

        /// <summary>
        /// Tested by Id, so an instance whose Id is null counts as unset.
        /// </summary>
        public ItemMonikerGuid CampaignId			{ get; set; }
        public string NotificationAddress			{ get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// This overloads the base EqualTo rather than overriding it, so a call through a
        /// ConnectionParamsBase reference compares only the base properties. CampaignId is compared
        /// by Id: two distinct monikers with the same Id are equal, and a null moniker equals one
        /// whose Id is null.
        /// </summary>
        public bool EqualTo(ConnectionParamsDfa connection_info) {
            bool are_equal = base.EqualTo(connection_info);

            are_equal &= CampaignId?.Id        == connection_info.CampaignId?.Id;
            are_equal &= NotificationAddress   ==  connection_info.NotificationAddress;

            return are_equal;
        }

        public new ConnectionParamsDfa MergeFrom(IContext context, ISettings action_settings) {
            try {
                // The base merge catches every exception itself, so an ArgumentException raised
                // while merging base properties never reaches the catch below. Its return value is
                // discarded because it is this same instance.
                base.MergeFrom<ConnectionParamsDfa>(context, action_settings);

                // Only the following is merged/replaced in Dynamic Form Assist...
                if (CampaignId?.Id == null) {
                    if (string.IsNullOrEmpty(action_settings[CAMPAIGN_ID]?.Value) == false) {
                        // Placeholders are replaced before deserialising. If the result is null,
                        // CampaignId stays unset and a later merge can still fill it.
                        CampaignId = ItemMonikerGuid.DeserialiseOrNull(action_settings[CAMPAIGN_ID].ReplacePlaceholders(context));
                    }
                }

                if (string.IsNullOrEmpty(NotificationAddress)) {
                    if (string.IsNullOrEmpty(action_settings[NOTIFICATION_ADDRESS]?.Value) == false) {
                        NotificationAddress = action_settings[NOTIFICATION_ADDRESS].ReplacePlaceholders(context);
                    }
                }
            } catch (ArgumentException ae) {
                // Argument errors go to the caller. Any other exception leaves the partially
                // merged instance and still returns this.
                throw ae;
            } catch { 
            }

            return this;
        }

        public new ConnectionParamsDfa MergeFrom(IFieldSet action_field_set) {
            try {
                // Uses the same order as the settings overload, but field values are used without
                // placeholder replacement and PageId is not merged from fields.
                base.MergeFrom<ConnectionParamsDfa>(action_field_set);

                // Only the following is merged/replaced in Dynamic Form Assist...
                if (CampaignId?.Id == null) {
                    if (action_field_set.Fields[CAMPAIGN_ID]?.IsIgnored == false) {
                        if (string.IsNullOrEmpty(action_field_set.Fields[CAMPAIGN_ID]?.Value) == false) {
                            CampaignId = ItemMonikerGuid.DeserialiseOrNull(action_field_set.Fields[CAMPAIGN_ID].Value);
                        }
                    }
                }

                if (string.IsNullOrEmpty(NotificationAddress)) {
                    if (action_field_set.Fields[NOTIFICATION_ADDRESS]?.IsIgnored == false) {
                        if (string.IsNullOrEmpty(action_field_set.Fields[NOTIFICATION_ADDRESS]?.Value) == false) {
                            NotificationAddress = action_field_set.Fields[NOTIFICATION_ADDRESS].Value;
                        }
                    }
                }
            } catch (ArgumentException ae) {
                throw ae;
            } catch { 
            }

            return this;
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Unlike the base factory, this also sets PageId and the two campaign properties. Any
        /// failure other than an ArgumentException returns null for the whole object.
        /// </summary>
        public static ConnectionParamsDfa From(IContext context, ISettings action_settings) {
            try {
                if (action_settings != null) {
                    var connection_info = new ConnectionParamsDfa() {
                        ServerUrl                  = action_settings[SERVER_URL].ReplacePlaceholders(context),
                        ApiKey                     = action_settings[API_KEY].ReplacePlaceholders(context),
                        PageId                     = ItemMonikerString.DeserialiseOrNull(action_settings[PAGE_ID]?.ReplacePlaceholders(context)),
                        IgnoreSSLCertificateErrors = action_settings.Contains(IGNORE_SSL_CERT_ERRORS) ? action_settings[IGNORE_SSL_CERT_ERRORS].ValueAs<bool>() : null,

                        // Specific for the Dynamic Form Assistant
                        CampaignId                  = ItemMonikerGuid.DeserialiseOrNull(action_settings[CAMPAIGN_ID].ReplacePlaceholders(context)),
                        NotificationAddress         = action_settings[NOTIFICATION_ADDRESS].ReplacePlaceholders(context),
                    };

                    return connection_info;
                }

                // A null settings collection gives an empty instance, which IsValid rejects
                // because ServerUrl and ApiKey are empty.
                return new ConnectionParamsDfa();
            } catch (ArgumentException ae) {
                throw ae;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// static new hides the base factory, so calling From on this type returns a
        /// ConnectionParamsDfa. The SSL flag is never read from fields, so it stays null.
        /// </summary>
        public static new ConnectionParamsDfa From(IFieldSet action_field_set) {
            try {
                if (action_field_set != null) {
                    return new ConnectionParamsDfa {
                        // Base
                        ServerUrl                  = action_field_set.Fields[SERVER_URL   ]?.IsIgnored == false ? action_field_set.Fields[SERVER_URL   ]?.Value : null,
                        ApiKey                     = action_field_set.Fields[API_KEY      ]?.IsIgnored == false ? action_field_set.Fields[API_KEY      ]?.Value : null,
                        PageId                     = action_field_set.Fields[PAGE_ID      ]?.IsIgnored == false ? ItemMonikerString.DeserialiseOrNull(action_field_set.Fields[PAGE_ID]?.Value) : null,

                        // Dynamic Form Assist
                        CampaignId                 = action_field_set.Fields[CAMPAIGN_ID  ]?.IsIgnored == false ? ItemMonikerGuid.DeserialiseOrNull(action_field_set.Fields[CAMPAIGN_ID]?.Value) : null,
                        NotificationAddress        = action_field_set.Fields[NOTIFICATION_ADDRESS]?.IsIgnored == false ? action_field_set.Fields[NOTIFICATION_ADDRESS]?.Value : null,
                    };
                }

                // A null field set gives an empty instance rather than null, matching the settings
                // factory.
                return new ConnectionParamsDfa();
            } catch (ArgumentException ae) {
                throw ae;
            } catch { 
            return null; }
        }

        #endregion
    }
}
