/*
 * Uploads a document as a form-creation request to a DFA service and records the returned form
 * token as a document reference. UploadDocument loads the upload settings, builds DFA connection
 * parameters through GetConnectionParams, reads the action field values, creates a client through
 * the connector and then calls CreateDfaFormAsync synchronously. The nested Fields class declares
 * the two extra upload fields, CampaignId and NotificationAddress, and reads them back. Errors are
 * logged to the context and reported as ActionResult.Failure, not thrown.
 */
using System;
using System.Threading.Tasks;
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;

namespace PriraTor.Connectors.Norvetra.Client.Actions
{
    [ActionDescriptor("DfaUpload", "Upload Metadata to DFA", Description = "Upload a Document to Digital Forms Assistant.")]
    // ReSharper disable once InconsistentNaming
    internal class DfaUploadProvider : BaseUploadProvider, IUploadDocument
    {

        public DfaUploadProvider(Connector connector) : base(connector)
        {
        }

        /// <summary>
        /// Defers to the nested Fields class, so the base upload fields and the two DFA fields are
        /// declared in one place.
        /// </summary>
        public override ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            return Fields.GetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);
        }

        /// <summary>
        /// get connection params
        /// </summary>
        public override ConnectionParamsBase GetConnectionParams(bool merge_settings, IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set)
        {
            ConnectionParamsDfa ret;
            // The connection fields taken from the upload field set are the first source for both
            // branches below.
            var fields = GetConnectionFieldset(context, upload_field_set);

            if (merge_settings)
            {
                // Field values are the starting point, and connection settings and then upload
                // settings are merged onto them in that order.
                ret = ConnectionParamsDfa.From(fields)
                    .MergeFrom(context, connection_settings)
                    .MergeFrom(context, upload_settings);
            }
            else
            {
                // Without merging, the first valid source wins: field values, else connection
                // settings, else upload settings. If none is valid, the upload-settings result is
                // returned as it is.
                ret = ConnectionParamsDfa.From(fields);
                ret = ConnectionParamsBase.IsValid(ret) ? ret : ConnectionParamsDfa.From(context, connection_settings);
                ret = ConnectionParamsBase.IsValid(ret) ? ret : ConnectionParamsDfa.From(context, upload_settings);
                // The SSL option is copied from the connection settings only in this branch; when
                // merging, it comes from whatever the merges carry.
                if (connection_settings.Contains("Ignore SSL Certificate Errors"))
                {
                    ret.IgnoreSSLCertificateErrors = connection_settings["Ignore SSL Certificate Errors"].ValueAs<bool>();
                }

            }
            return ret;
        }

        public override ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                var my_settings = new BaseSettings();
                // The loaded MergeConnection flag picks the branch in GetConnectionParams.
                my_settings.Load(upload_settings);

                // The cast holds because GetConnectionParams builds every result through
                // ConnectionParamsDfa.
                var connection_params = (ConnectionParamsDfa)GetConnectionParams(my_settings.MergeConnection, context, connection_settings, upload_settings, upload_field_set);
                var my_fields = new Fields(upload_field_set);

                var metadata = my_fields.ReadActionFields();

                var notification_address = connection_params.NotificationAddress;

                // If no client can be created, the upload fails without logging a message here.
                if (!_connector.CreateClient(context, connection_params, out var client))
                    return ActionResult.Failure;

                // The async call runs on a thread-pool thread and the method blocks on Result, so
                // it stays synchronous. A fault arrives as an AggregateException and is handled by
                // the catch below. Page and campaign ids go through as null when their monikers
                // are missing.
                var result = System.Threading.Tasks.Task.Run(() => client.CreateDfaFormAsync(connection_params.PageId?.Id, metadata, connection_params.CampaignId?.Id, notification_address)).Result;

                if (result.Success)
                {
                    // A missing token is stored as an empty string, so a reference is still added.
                    var form_ref = result.Value.Token ?? "";
                    context.LogDebugMessage(LogLevel.Trace, $"Adding Form Id reference: FormToken={form_ref}");
                    // The token is used as the reference's three value arguments under the key
                    // FORMTOKEN.
                    document_references.Add("FORMTOKEN", "Form Token", form_ref, form_ref, form_ref, DocumentReferenceTypes.Modeless);
                    return ActionResult.Success;
                }
                context.LogUserErrorMessage(result.ErrorMessage);
                return ActionResult.Failure;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and only its message is shown to the user.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("UploadDocument Ex: " + ex.Message);
                return ActionResult.Failure;
            }

        }
        /// <summary>
        /// Adds the CampaignId and NotificationAddress fields to the base action fields, and reads
        /// them from a field set by name.
        /// </summary>
        private class Fields : BaseFields
        {
            public string CampaignId => GetFieldValue("CampaignId");
            public string NotificationAddress => GetFieldValue("NotificationAddress");

            public Fields(IFieldSet action_field_set) : base(action_field_set)
            {
            }

            public static ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
            {
                var action_result = BaseGetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);

                // The extra fields are added only when the base fields were added successfully.
                // The base result is returned either way.
                if (action_result == ActionResult.Success)
                {
                    upload_field_set.AddField("CampaignId", null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
                    upload_field_set.AddField("NotificationAddress", null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);

                }
                return action_result;
            }
        }
    }
}
