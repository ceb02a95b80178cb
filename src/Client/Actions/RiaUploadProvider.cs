/*
 * Uploads a document, with metadata and optional notes, to a Remote Indexing Assistant queue
 * through an INorvetraClient, and supplies the upload field definitions and browse dialogs used
 * when configuring that upload. Both BrowseStaticFieldValue and UploadDocument load BaseSettings
 * first, because its MergeConnection flag decides how GetConnectionParams builds the connection
 * parameters. Those parameters are then used to create the client. The nested Fields class defines
 * the builtin upload fields, including a "Notes" field set built from "Note" templates, and later
 * reads those same fields back into Note objects. The field names used in the definitions and in
 * the readers must stay the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Norvetra.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.UI.Shared.Common;
using PriraTor.WebApps.Pages.Indexing;

namespace PriraTor.Connectors.Norvetra.Client.Actions
{
    /// <summary>
    /// Registers this provider as the "RiaUpload" action; it implements IUploadDocument on top of
    /// BaseUploadProvider.
    /// </summary>
    [ActionDescriptor("RiaUpload", "Upload Document to RIA", Description = "Upload a Document to Remote Indexing Assistant.")]
    class RiaUploadProvider : BaseUploadProvider, IUploadDocument
    {
        public RiaUploadProvider(Connector connector) : base(connector)
        {
        }

        public override ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            // Delegates to the nested Fields class so that field definitions and field names are
            // kept in one place.
            return Fields.GetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);
        }

        public override ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings,
            IFieldSet current_field_set, string field_name, ref string field_value)
        {
            try
            {
                // Create the upload settings
                var upload = new BaseSettings();
                // Settings must be loaded before GetConnectionParams, because
                // upload.MergeConnection selects the merge or failover strategy and
                // upload.FormPosition places the browse dialogs.
                upload.Load(upload_settings);

                // Get the connection parameters
                var connection_params = (ConnectionParamsRia) GetConnectionParams(upload.MergeConnection, context,
                    connection_settings, upload_settings, current_field_set);

                // Create the client
                if (!_connector.CreateClient(context, connection_params, out INorvetraClient client))
                {
                    // Without a client no browse list can be fetched, so every field case fails
                    // here, including the note priority case, which does not use the client.
                    return ActionResult.Failed;
                }

                switch (field_name)
                {
                    case "QueueTypeId":
                        {
                            var mediator = new NorvetraBrowseWindowMediator(client,
                                new[] {BrowseTypes.QUEUE_TYPE});

                            // The current QueueTypeId is passed as a string, or null when it is
                            // not set, so the browse window can open with the stored value.
                            var presenter = new BrowseWindowPresenter(mediator, connection_params.QueueTypeId?.Id.ToString());
                            QueueType queue_type = null;

                            // Only a confirmed selection writes the field; any other outcome falls
                            // through to the break.
                            if (DialogUtil.ShowBrowseWindow(presenter, context, upload.FormPosition, out queue_type) == true)
                            {
                                var moniker = new ItemMonikerGuid() { Id = queue_type.Id, Name = queue_type.Name };

                                context.LogDebugMessage(LogLevel.Trace, String.Format("Item returned = {0}", moniker.Id));

                                // The field stores the serialised Guid moniker (Id plus Name), not
                                // the bare Id, so the same format can be read back when building
                                // connection parameters.
                                field_value = moniker.Serialise();

                                return ActionResult.OKWithChange;
                            }
                        }
                        // Leaving the switch reaches the final return, which reports
                        // OKWithoutChange for a cancelled browse.
                        break;
                    case "QueueId":
                        {
                            var mediator = new NorvetraBrowseWindowMediator(client,
                                new[] { BrowseTypes.QUEUE });

                            var presenter = new BrowseWindowPresenter(mediator, connection_params.QueueId?.Id.ToString());
                            Queue queue = null;

                            // Same flow as the QueueTypeId case, but it lists queues and is seeded
                            // with the current QueueId.
                            if (DialogUtil.ShowBrowseWindow(presenter, context, upload.FormPosition, out queue) == true)
                            {
                                var moniker = new ItemMonikerGuid() { Id = queue.Id, Name = queue.Name };

                                context.LogDebugMessage(LogLevel.Trace, String.Format("Item returned = {0}", moniker.Id));

                                field_value = moniker.Serialise();

                                return ActionResult.OKWithChange;
                            }
                        }
                        break;
                    case Fields.NOTE_PRIORITY:
                        {
                            // Lists the Priority enum names; the chosen name is stored as the
                            // field's text and later parsed back in LoadNotes.
                            var result = context.FormTools.ShowChooseFromListForm("Choose a Note Priority",
                                "", Fields.NOTE_PRIORITIES, null, out var priority, null, context.OwnerWindow);

                            if (result == ActionResult.OKWithChange)
                            {
                                field_value = priority;
                            }

                            // The form's own result is returned as is, so a cancel leaves
                            // field_value unchanged.
                            return result;
                        }
                    default:
                        // Any other field name goes to the base implementation, together with the
                        // client and parameters already built here.
                        return base.BrowseStaticFieldValue(context, client, connection_params, upload, field_name, ref field_value);
                }

                // User cancelled
                return ActionResult.OKWithoutChange;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed cast of the connection parameters, is logged
                // in full and shown to the user as a short message, and the method returns Failed
                // instead of throwing.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
                return ActionResult.Failed;
            }
        }

        public override ConnectionParamsBase GetConnectionParams(bool merge_settings, IContext context,
            ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set)
        {
            ConnectionParamsRia connection_params = null;

            // The connection values held in the upload field set are read first in both
            // strategies.
            var connection_fieldset = GetConnectionFieldset(context, upload_field_set);

            if (merge_settings)
            {
                // Merge mode starts from the field set and then applies the connection settings
                // and then the upload settings, in that order.
                connection_params =
                    ConnectionParamsRia.From(connection_fieldset)
                        .MergeFrom(context, connection_settings)
                        .MergeFrom(context, upload_settings);
            }
            else
            {
                // Create connection params using connections fieldset
                connection_params = ConnectionParamsRia.From(connection_fieldset);

                // If the connection fieldset is missing required values then
                // set the failover values in the connection settings
                // then in the upload settings
                connection_params = ConnectionParamsRia.IsValid(connection_params) ? connection_params : ConnectionParamsRia.From(context, connection_settings);
                // Failover mode keeps the first source that passes IsValid: field set, then
                // connection settings, then upload settings. The third source is used even if it
                // is not valid either.
                connection_params = ConnectionParamsRia.IsValid(connection_params) ? connection_params : ConnectionParamsRia.From(context, upload_settings);

                // Deprecated ignore SSL certificate errors in favour
                // of new connection setting
                if (connection_settings.Contains("Ignore SSL Certificate Errors"))
                {
                    // Only in failover mode, a legacy "Ignore SSL Certificate Errors" connection
                    // setting, when present, overwrites the flag on whichever parameters were
                    // chosen.
                    connection_params.IgnoreSSLCertificateErrors = connection_settings["Ignore SSL Certificate Errors"]
                        .ValueAs<bool>();
                }
            }

            return connection_params;
        }

        public override ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set,
            string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                // Create the upload settings
                var upload = new BaseSettings();
                upload.Load(upload_settings);

                // Get Final Connection Params
                var connection_params = (ConnectionParamsRia) GetConnectionParams(upload.MergeConnection, context,
                    connection_settings, upload_settings, upload_field_set);

                // Get Fields
                var fields = new Fields(upload_field_set);
                // Metadata is read from the action fields before the notes, and both come from the
                // same upload field set.
                var metadata = fields.ReadActionFields();

                // Get Notes
                var notes = fields.LoadNotes(context);

                // Get Ids
                var page_id = connection_params.PageId?.Id;
                // queue_id can be replaced below by a queue found by name; page_id is not
                // replaced.
                var queue_id = connection_params.QueueId?.Id;

                // Create the client
                if (!_connector.CreateClient(context, connection_params, out INorvetraClient client))
                {
                    return ActionResult.Failed;
                }

                // If queue id is NULL and queue by name is not empty
                if (!string.IsNullOrEmpty(fields.QueueByName) &&
                    (connection_params.QueueId?.Id == null && connection_params.StageId?.Id == null))
                {
                    context.LogDebugMessage(LogLevel.Information, "Attempting to locate the queue by name.");

                    // Need to have a valid queue type id or page id
                    if (connection_params.QueueTypeId?.Id == null && connection_params.PageId?.Id == null)
                    {
                        context.LogDebugMessage(LogLevel.Warning, "A valid Queue Type Id or Page Id is required to find queues by name.");
                        context.LogUserErrorMessage("A valid Queue Type Id or Page Id is required to find queues by name.");
                        return ActionResult.Failed;
                    }

                    // Look for queue by name
                    var result = Task.Run(() => client.GetOrCreateQueueByNameAsync(connection_params.QueueTypeId?.Id, page_id,
                        fields.QueueByName)).Result;

                    if (result.Success)
                    {
                        var queue = result.Value;
                        // The found or created queue's Id replaces queue_id, which then goes to
                        // UploadAsync.
                        queue_id = queue.Id;
                    }
                    else
                    {
                        context.LogUserErrorMessage(result.ErrorMessage);
                        return ActionResult.Failed;
                    }
                }

                // Upload document to Remote Indexing
                var upload_result = Task.Run(() => client.UploadAsync(page_id, connection_params.QueueTypeId?.Id,
                    queue_id, connection_params.ItemId,
                    connection_params.StageId?.Id, document_path, metadata, notes)).Result;

                if (upload_result.Success)
                {
                    // The returned Guid is formatted with interpolation, so the reference uses the
                    // Guid's default string form.
                    var id = $"{upload_result.Value}";

                    context.LogDebugMessage(LogLevel.Information,
                        "Adding document reference: DocumentId=" + id);

                    // Store the DocumentId variable
                    document_references.Add("DOCID", "Document ID", id, id, id,
                        DocumentReferenceTypes.Reference);

                    return ActionResult.OKWithChange;
                }
                else
                {
                    context.LogUserErrorMessage(upload_result.ErrorMessage);
                    return ActionResult.Failed;
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("UploadDocument Ex: " + ex.Message);
                return ActionResult.Failed;
            }
        }

        /// <summary>
        /// Reads the RIA-specific upload fields and notes, and declares their definitions; the
        /// constants are the field names shared by both jobs.
        /// </summary>
        class Fields : BaseFields
        {
            public Fields(IFieldSet action_field_set)
                : base(action_field_set)
            {
            }

            public string QueueByName => GetFieldValue(QUEUE_BY_NAME);

            internal const string QUEUE_BY_NAME = "Queue By Name";

            public IEnumerable<Note> LoadNotes(IContext context)
            {
                // Check Boolean
                bool CheckBoolean(string field_name, bool default_value, IFieldSet note_fieldset)
                {
                    // The empty-string default and the lowercasing make the check
                    // case-insensitive. For example, "TRUE" gives true, while "", "yes" or "1"
                    // give default_value.
                    var value = GetFieldValue(field_name, "", note_fieldset).ToLowerInvariant();

                    switch (value)
                    {
                        case "true":
                            return true;
                        case "false":
                            return false;
                        default:
                            return default_value;
                    }
                }

                var notes = new List<Note>();

                // Notes
                var note_fieldset = ActionFieldSet.BuiltinFieldSets[NOTES];

                // An ignored or empty "Notes" field set gives an empty array, so UploadAsync
                // receives no notes.
                if (note_fieldset.IsIgnored || !note_fieldset.Any())
                    return notes.ToArray();

                // Individual Notes
                foreach (var fieldset in note_fieldset.FieldSets
                    .Where(x => x.Definition?.TemplateName == NOTE && x.IsIgnored == false))
                {
                    // Ignore when message is empty
                    var ignore_when_message_is_empty = CheckBoolean(NOTE_IGNORE_WHEN_MESSAGE_IS_EMPTY, true, fieldset);

                    // Sticky
                    var sticky = CheckBoolean(NOTE_STICKY, false, fieldset);

                    // Priority
                    var value = GetFieldValue(NOTE_PRIORITY, Priority.Information.ToString(), fieldset);

                    // When parsing fails, only a warning is logged, and priority keeps the default
                    // value of the Priority enum.
                    if (!Enum.TryParse(value, out Priority priority))
                    {
                        context.LogDebugMessage(LogLevel.Warning,
                            value + " is not a valid value for a Note Priority");
                    }

                    // Create Note
                    var note = new Note()
                    {
                        Title = GetFieldValue(NOTE_TITLE, null, fieldset),
                        Message = GetFieldValue(NOTE_MESSAGE, null, fieldset),
                        Icon = GetFieldValue(NOTE_ICON, null, fieldset),
                        Priority = priority,
                        Sticky = sticky
                    };

                    // Only add notes with a message unless we choose to not ignore
                    // message less notes
                    if (!ignore_when_message_is_empty || note.Message != null)
                    {
                        notes.Add(note);
                    }
                }

                return notes.ToArray();
            }

            internal const string NOTES = "Notes";
            internal const string NOTE = "Note";
            internal const string NOTE_TITLE = "Title";
            internal const string NOTE_MESSAGE = "Message";
            internal const string NOTE_ICON = "Icon";
            internal const string NOTE_PRIORITY = "Priority";
            internal const string NOTE_STICKY = "Sticky";
            internal const string NOTE_IGNORE_WHEN_MESSAGE_IS_EMPTY = "Ignore when Message is Empty";
            

            /// <summary>
            /// Enum.GetValues orders the names by the numeric value of the enum members, so
            /// FirstOrDefault in the Priority definition picks the lowest-valued name.
            /// </summary>
            internal static readonly string[] NOTE_PRIORITIES =
                ((Priority[])Enum.GetValues(typeof(Priority))).Select(x => $"{x}").ToArray();

            public static ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings,
                IFieldSetDefinition upload_field_set)
            {
                // The RIA fields are added only when the base fields were added with a change; any
                // other result is returned unchanged and adds nothing.
                var result = BaseGetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);

                if (result == ActionResult.OKWithChange)
                {
                    //
                    // Field Definitions
                    //
                    upload_field_set.AddField("QueueId", null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, default(ValueRequiredTypes), true);
                    upload_field_set.AddField("QueueTypeId", null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, default(ValueRequiredTypes), true);
                    // The field name reuses QUEUE_BY_NAME, the same constant the QueueByName
                    // property reads, so definition and reader cannot drift apart.
                    upload_field_set.AddField(QUEUE_BY_NAME, null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
                    upload_field_set.AddField("ItemId", null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
                    upload_field_set.AddField("StageId", null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, default(ValueRequiredTypes), true);
                    // "Notes" is a field set whose "Note" template defines each note's fields;
                    // LoadNotes reads only child sets created from this template.
                    var notes = upload_field_set.AddFieldSet(NOTES, ALL_FIELD_TYPES, true)
                        .Templates.AddFieldSet(NOTE, STRING_FIELD_TYPES);

                    notes.AddField(NOTE_TITLE, null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
                    notes.AddField(NOTE_MESSAGE, null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
                    notes.AddField(NOTE_ICON, null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
                    notes.AddField(NOTE_PRIORITY, NOTE_PRIORITIES.FirstOrDefault(), false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, default(ValueRequiredTypes), true);
                    // The default values "true" and "false" match the fallbacks passed to
                    // CheckBoolean in LoadNotes.
                    notes.AddField(NOTE_IGNORE_WHEN_MESSAGE_IS_EMPTY, "true", true, BOOLEAN_FIELD_TYPES, FIELD_TYPE_BOOLEAN);
                    notes.AddField(NOTE_STICKY, "false", true, BOOLEAN_FIELD_TYPES, FIELD_TYPE_BOOLEAN);
                }

                return result;
            }
        }
    }
}
