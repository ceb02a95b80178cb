/*
 * Supplies the shared upload-side behaviour of the Norvetra connector. Subclasses provide the
 * connection parameters and the upload itself, while this base defines the action settings, the
 * built-in upload fields with their nested templates, and the dialogs for browsing to a page. Each
 * entry point loads BaseSettings from the upload settings, builds connection parameters through
 * the subclass, and creates a client through the connector before it talks to the server.
 * GetCustomUploadFields turns a page's metadata definitions into custom fields with
 * CustomFieldsBuilder, which relies on the Single, Multi and Object templates that
 * BaseGetBuiltinUploadFields registers. BaseFields reads filled field sets back into metadata
 * items by the same template names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Norvetra.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.UI;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.WebApps.Api;
using PriraTor.WebApps.Metadata;
using PriraTor.WebApps.Metadata.Values;
using PriraTor.WebApps.Pages.Indexing;
using PriraTor.Connectors.Sdk.UI.Shared.Common;

namespace PriraTor.Connectors.Norvetra.Client.Actions
{
  /// <summary>
  /// Subclasses must implement GetConnectionParams and UploadDocument. Every other member here
  /// reaches the server only through the parameters GetConnectionParams returns and a client from
  /// _connector.CreateClient.
  /// </summary>
  internal abstract class BaseUploadProvider
  {
    /// <summary>
    /// The connector is used to turn connection parameters into an INorvetraClient; a false return
    /// from CreateClient is treated as failure everywhere.
    /// </summary>
    internal readonly Connector _connector;

    public BaseUploadProvider(Connector connector)
    {
      this._connector = connector;
    }

    /// <summary>
    /// Registers the browse handler on the settings collection before adding the base setting
    /// definitions, so that pressing the browse button of the PageId setting reaches
    /// OnBrowseSetting.
    /// </summary>
    public virtual bool SettingDefinitions(IContext context, ISettings upload_settings)
    {
      upload_settings.SettingBrowsing += new EventHandler<SettingBrowsingEventArgs>(this.OnBrowseSetting);
      return BaseSettings.BaseSettingDefinitions(context, upload_settings);
    }

    /// <summary>
    /// Handles a browse request raised while action settings are being edited. No field set exists
    /// at that point, so null is passed to GetConnectionParams. A failed client or any exception
    /// sets Cancel. A setting other than PageId, or a dialog closed without confirming, leaves
    /// NewValue unchanged without cancelling.
    /// </summary>
    private void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
    {
      try
      {
        BaseSettings baseSettings = new BaseSettings();
        baseSettings.Load(e.ActionSettings);
        ConnectionParamsBase connectionParams = this.GetConnectionParams(baseSettings.MergeConnection, e.Context, e.ConnectionSettings, e.ActionSettings, null);
        INorvetraClient client;
        if (!this._connector.CreateClient(e.Context, connectionParams, out client))
        {
          e.Cancel = true;
        }
        else
        {
          if (e.CurrentSetting.Id == "PageId")
          {
            // The presenter gets null as its starting item, so the dialog opens with nothing
            // preselected, unlike the field browse further down, which passes the current PageId.
            BrowseWindowPresenter browseWindowPresenter = new BrowseWindowPresenter(new NorvetraBrowseWindowMediator(client, BrowseTypes.DFA_PAGE, BrowseTypes.RIA_PAGE), null);
            // Only a result of exactly true counts as confirmation; false or null (closed) falls
            // through and keeps the old value.
            bool? dialogResult = DialogUtil.ShowBrowseWindow(browseWindowPresenter, e.Context, baseSettings.FormPosition, out IndexingPage result);
            if (dialogResult == true)
            {
              ItemMonikerString itemMonikerString = new ItemMonikerString()
              {
                Id = result.Id,
                Name = result.Name
              };
              e.Context.LogDebugMessage(LogLevel.Trace, "Item returned = " + itemMonikerString.Id);
              // The chosen page's Id and Name are stored as a serialised ItemMonikerString, the
              // same form BaseSettings.Load reads back with ItemMonikerString.DeserialiseOrNull.
              e.NewValue = itemMonikerString.Serialise();
            }
          }
        }
      }
      catch (Exception ex)
      {
        e.Context.LogException(LogLevel.Critical, ex);
        e.Context.LogUserErrorMessage("OnBrowseSetting Ex: " + ex.Message);
        e.Cancel = true;
      }
    }

    public abstract ConnectionParamsBase GetConnectionParams(bool merge_settings, IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set);

    public virtual ActionResult GetBuiltinUploadFields(
      IContext context,
      ISettings connection_settings,
      ISettings upload_settings,
      IFieldSetDefinition upload_field_set)
    {
      return BaseFields.BaseGetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);
    }

    /// <summary>
    /// The result is the topmost ancestor, reached by following Parent until it is null; a field
    /// set that has no parent is returned as itself.
    /// </summary>
    public virtual IFieldSet GetConnectionFieldset(IContext context, IFieldSet upload_field_set)
    {
      IFieldSet connectionFieldset;
      // Walks up to the root field set, which holds the connection-level fields; a null field set
      // (while editing settings) gives null.
      for (connectionFieldset = upload_field_set; connectionFieldset?.Parent != null; connectionFieldset = connectionFieldset.Parent)
        ;
      return connectionFieldset;
    }

    public abstract ActionResult UploadDocument(
      IContext context,
      ISettings connection_settings,
      ISettings upload_settings,
      IFieldSet upload_field_set,
      string document_path,
      string index_file_path,
      IDocumentReferenceCollection document_references,
      IDocumentInfo document_info);

    /// <summary>
    /// Adds the server-defined upload fields for the chosen page. It returns Error when no client
    /// can be created or anything throws. It returns Success when a page id is known and the field
    /// set is the root, even if the server call fails and nothing is added. Otherwise it returns
    /// Nothing.
    /// </summary>
    public virtual ActionResult GetCustomUploadFields(
      IContext context,
      ISettings connection_settings,
      ISettings upload_settings,
      IFieldSet current_field_set,
      ICustomFields custom_fields)
    {
      try
      {
        INorvetraClient client;
        BaseSettings settings = new BaseSettings();
        settings.Load(upload_settings);
        ConnectionParamsBase connection_params = this.GetConnectionParams(settings.MergeConnection, context, connection_settings, upload_settings, current_field_set);
        if (!this._connector.CreateClient(context, connection_params, out client))
          return ActionResult.Error;
        // Custom fields are built only at the root field set (Parent == null); nested sets get
        // Nothing, so the builder is not run again for each child.
        if (connection_params.PageId?.Id != null && current_field_set.Parent == null)
        {
          // The async call runs on a thread-pool thread through Task.Run, and .Result blocks until
          // it ends. A server exception arrives wrapped in an AggregateException and ends in the
          // catch below.
          ClientResult<IEnumerable<MetadataDefinitionModel>> uploadFields = Task.Run(() => client.GetUploadFieldsAsync(connection_params.PageId.Id, default(CancellationToken))).Result;
          if (uploadFields.Success)
          {
            CustomFieldsBuilder builder = new CustomFieldsBuilder(context);
            builder.Build(uploadFields.Value, custom_fields);
          }
          return ActionResult.Success;
        }
        return ActionResult.Nothing;
      }
      catch (Exception ex)
      {
        context.LogException(LogLevel.Critical, ex);
        context.LogUserErrorMessage("GetCustomUploadFields Ex: " + ex.Message);
        return ActionResult.Error;
      }
    }

    /// <summary>
    /// This overload only prepares the client and delegates to the overload that takes a client. A
    /// client that cannot be created yields Error before any dialog opens.
    /// </summary>
    public virtual ActionResult BrowseStaticFieldValue(
      IContext context,
      ISettings connection_settings,
      ISettings upload_settings,
      IFieldSet current_field_set,
      string field_name,
      ref string field_value)
    {
      try
      {
        BaseSettings settings = new BaseSettings();
        settings.Load(upload_settings);
        ConnectionParamsBase connectionParams = this.GetConnectionParams(settings.MergeConnection, context, connection_settings, upload_settings, current_field_set);
        INorvetraClient client;
        if (!this._connector.CreateClient(context, connectionParams, out client))
          return ActionResult.Error;
        return this.BrowseStaticFieldValue(context, client, connectionParams, settings, field_name, ref field_value);
      }
      catch (Exception ex)
      {
        context.LogException(LogLevel.Critical, ex);
        context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
        return ActionResult.Error;
      }
    }

    /// <summary>
    /// Opens the page browser only for the PageId field, starting at the page already held in the
    /// connection parameters. field_value is changed only on Success; any other field name, or a
    /// dialog that is not confirmed, returns Nothing and leaves it unchanged.
    /// </summary>
    public virtual ActionResult BrowseStaticFieldValue(
      IContext context,
      INorvetraClient client,
      ConnectionParamsBase connection_params,
      BaseSettings settings,
      string field_name,
      ref string field_value)
    {
      try
      {
        if (field_name == "PageId")
        {
          BrowseWindowPresenter browseWindowPresenter = new BrowseWindowPresenter(new NorvetraBrowseWindowMediator(client, BrowseTypes.DFA_PAGE, BrowseTypes.RIA_PAGE), connection_params.PageId?.Id);
          bool? dialogResult = DialogUtil.ShowBrowseWindow(browseWindowPresenter, context, settings.FormPosition, out IndexingPage result);
          if (dialogResult == true)
          {
            ItemMonikerString itemMonikerString = new ItemMonikerString()
            {
              Id = result.Id,
              Name = result.Name
            };
            context.LogDebugMessage(LogLevel.Trace, "Item returned = " + itemMonikerString.Id);
            field_value = itemMonikerString.Serialise();
            return ActionResult.Success;
          }
        }
        return ActionResult.Nothing;
      }
      catch (Exception ex)
      {
        context.LogException(LogLevel.Critical, ex);
        context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
        return ActionResult.Error;
      }
    }

    /// <summary>
    /// Holds the upload action settings in typed form. Load reads settings by the same ids that
    /// BaseSettingDefinitions adds, so both must be kept in step.
    /// </summary>
    public class BaseSettings
    {
      private const string FORM_POSITION = "FormPosition";
      private const string MERGE_CONNECTION = "MergeConnection";

      /// <summary>
      /// Passed unchanged to DialogUtil.ShowBrowseWindow as the position for the browse dialog; the
      /// setting itself is hidden from the user.
      /// </summary>
      public ISetting FormPosition { get; private set; }

      public ItemMonikerString PageId { get; private set; }

      public bool MergeConnection
      {
        get;
        private set;
      }

      public virtual void Load(ISettings action_settings)
      {
        this.FormPosition = action_settings[FORM_POSITION];
        // The PageId setting holds a serialised ItemMonikerString, as written by the browse
        // handlers above.
        this.PageId = ItemMonikerString.DeserialiseOrNull(action_settings["PageId"].Value);
        // When checked, this value is handed to GetConnectionParams as merge_settings in every
        // call shown here.
        this.MergeConnection = action_settings[MERGE_CONNECTION].Checked;
      }

      /// <summary>
      /// Defines the hidden form-position text setting, the PageId browse setting and the merge
      /// checkbox, then reports success unconditionally.
      /// </summary>
      public static bool BaseSettingDefinitions(IContext context, ISettings upload_settings)
      {
        upload_settings.AddTextSetting(FORM_POSITION, "Form Position", "", ConnectorTextBoxValidations.None, "", "", "");
        upload_settings.AddBrowseSetting("PageId", "Page Id", "Page Id", ConnectorBrowseButtons.None, ConnectorEditModes.None, "", "", "");
        upload_settings.AddCheckBoxSetting(MERGE_CONNECTION, "Merge Connection parameters", "Merge Connection parameters from both connection settings and upload fields", "true", "false", false, "","");
        upload_settings[FORM_POSITION].Visible = false;
        return true;
      }
    }

    /// <summary>
    /// Reads an action's filled field sets back into metadata items. The template names below must
    /// match those registered in BaseGetBuiltinUploadFields, because reading dispatches on
    /// Definition.TemplateName.
    /// </summary>
    public class BaseFields
    {
      internal const string SINGLE = "Single";
      internal const string MULTI = "Multi";
      internal const string OBJECT = "Object";
      internal static readonly string[] STRING_FIELD_TYPES = new string[]
      {
        "String"
      };
      internal static readonly string[] BOOLEAN_FIELD_TYPES = new string[]
      {
        "Boolean"
      };
      internal static readonly string[] ALL_FIELD_TYPES = new string[]
      {
        "String",
        "Boolean"
      };
      internal const string FIELD_TYPE_STRING = "String";
      internal const string FIELD_TYPE_BOOLEAN = "Boolean";

      public IFieldSet ActionFieldSet { get; }

      /// <summary>
      /// A null field_set falls back to ActionFieldSet. An empty or null stored value is replaced
      /// by default_value, so reading an empty "ServerUrl" with no default gives "".
      /// </summary>
      internal string GetFieldValue(
        string field_name,
        string default_value = "",
        IFieldSet field_set = null)
      {
        field_set = field_set ?? this.ActionFieldSet;
        string value = field_set.Fields[field_name].Value;
        if (string.IsNullOrEmpty(value))
          value = default_value;
        return value;
      }

      public BaseFields(IFieldSet action_field_set)
      {
        this.ActionFieldSet = action_field_set;
      }

      public IMetadataCollection ReadActionFields()
      {
        return this.ReadActionFields(this.ActionFieldSet);
      }

      /// <summary>
      /// Builds one metadata item per non-ignored top-level custom field or set, keyed
      /// case-insensitively. Single fields are read first, so a later set whose name matches one,
      /// such as "title" after "Title", makes Add throw. Sets with a template other than Multi or
      /// Object are skipped.
      /// </summary>
      public IMetadataCollection ReadActionFields(IFieldSet field_set)
      {
        Dictionary<string, IMetaDataItem> values = new Dictionary<string, IMetaDataItem>(StringComparer.OrdinalIgnoreCase);
        foreach (ITargetField customField in field_set.CustomFields)
        {
          if (!customField.IsIgnored)
          {
            SingleMetadataItem singleItem = this.ReadSingleFields(customField);
            values.Add(singleItem.Id, singleItem);
          }
        }
        foreach (IFieldSet customFieldSet in field_set.CustomFieldSets)
        {
          if (!customFieldSet.IsIgnored)
          {
            switch (customFieldSet.Definition.TemplateName)
            {
              case MULTI:
                // Two Multi sets with the same name are merged: if "Tags" holds 2 items and a
                // later "Tags" holds 3, the first collection ends with 5 items, in reading order.
                CollectionMetadataItem collectionItem = this.ReadMultiFields(customFieldSet);
                IMetaDataItem existingItem;
                // An entry from a single field of the same name is not merged; Add then throws on
                // the duplicate name, as for Object sets.
                if (values.TryGetValue(collectionItem.Id, out existingItem) && existingItem is CollectionMetadataItem collectionMetadataItem)
                {
                  foreach (IMetaDataItem item in collectionItem)
                    collectionMetadataItem.Add(item);
                  break;
                }
                values.Add(collectionItem.Id, collectionItem);
                break;
              case OBJECT:
                ObjectMetadataItem objectItem = this.ReadObjectFields(customFieldSet);
                values.Add(objectItem.Id, objectItem);
                break;
            }
          }
        }
        return new MetadataCollection(values.Values);
      }

      /// <summary>
      /// Id and Name are both the field name, and the value is copied as the raw string without
      /// type conversion.
      /// </summary>
      public SingleMetadataItem ReadSingleFields(ITargetField field)
      {
        return new SingleMetadataItem(field.Name, null)
        {
          Name = field.Name,
          Value = field.Value
        };
      }

      /// <summary>
      /// The members of a Multi set may be plain fields or Object sets; a nested set with any other
      /// template throws. Ignored members are skipped, and the rest keep their enumeration order.
      /// </summary>
      public CollectionMetadataItem ReadMultiFields(IFieldSet field_view)
      {
        List<IMetaDataItem> values = new List<IMetaDataItem>();
        foreach (IFieldObject field in field_view)
        {
          if (!field.IsIgnored)
          {
            if (field is ITargetField targetField)
            {
              values.Add(this.ReadSingleFields(targetField));
            }
            else if (field is IFieldSet fieldSet)
            {
              if (fieldSet.Definition.TemplateName != OBJECT)
                throw new Exception("Invalid template type, only object is supported");
              values.Add(this.ReadObjectFields(fieldSet));
            }
          }
        }
        return new CollectionMetadataItem(field_view.Name, values)
        {
          Name = field_view.Name
        };
      }

      /// <summary>
      /// An Object item gets every direct field as a single item first, then its non-ignored nested
      /// Multi and Object sets, recursively.
      /// </summary>
      public ObjectMetadataItem ReadObjectFields(IFieldSet field_set)
      {
        ObjectMetadataItem objectMetadataItem = new ObjectMetadataItem(field_set.Name)
        {
          Name = field_set.Name
        };
        foreach (ITargetField field in field_set.Fields)
        {
          objectMetadataItem.Add(this.ReadSingleFields(field));
        }
        // Nested sets are ordered by name with NaturalComparer, so their order in the output does
        // not depend on the order in which the sets appear in field_set.FieldSets.
        foreach (IFieldSet fieldSet in field_set.FieldSets.OrderBy(i => i.Name, new NaturalComparer()))
        {
          if (!fieldSet.IsIgnored)
          {
            switch (fieldSet.Definition.TemplateName)
            {
              case MULTI:
                objectMetadataItem.Add(this.ReadMultiFields(fieldSet));
                break;
              case OBJECT:
                objectMetadataItem.Add(this.ReadObjectFields(fieldSet));
                break;
            }
          }
        }
        return objectMetadataItem;
      }

      /// <summary>
      /// Registers the fixed ServerUrl, ApiKey and PageId fields, allows any other field name to be
      /// entered, and builds the template tree used for custom fields and for reading them back.
      /// </summary>
      public static ActionResult BaseGetBuiltinUploadFields(
        IContext context,
        ISettings connection_settings,
        ISettings upload_settings,
        IFieldSetDefinition upload_field_set)
      {
        upload_field_set.AvailableFieldTypes = STRING_FIELD_TYPES;
        upload_field_set.AllowArbitraryFieldNameEntry = true;
        upload_field_set.AddField("ServerUrl", "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.None, true);
        upload_field_set.AddField("ApiKey", "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.None, true);
        upload_field_set.AddField("PageId", null, false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.None, true);

        static void AppendSingleTemplate(IFieldTemplates templates)
        {
          templates.AddField(SINGLE, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.None);
        }

        // Depth counts nested sets. Tracing from the root with depth 1: Multi(1) holds Object(2),
        // which holds Single and Multi(3), and Multi(3) gets no template because Object(4) returns
        // at once. So templates never nest deeper than three sets.
        static void AppendMultiTemplate(IFieldTemplates templates, int depth)
        {
          if (depth > 3)
            return;
          IFieldSetDefinition fieldSet = templates.AddFieldSet(MULTI, STRING_FIELD_TYPES, true, ValueRequiredTypes.None);
          ++depth;
          AppendObjectTemplate(fieldSet.Templates, depth);
        }

        // Mirrors AppendMultiTemplate: each Object template holds a Single template and, while
        // depth allows, a Multi template. Root Object(1) therefore holds Multi(2), then Object(3),
        // whose Multi(4) is not added.
        static void AppendObjectTemplate(IFieldTemplates templates, int depth)
        {
          if (depth > 3)
            return;
          IFieldSetDefinition fieldSet = templates.AddFieldSet(OBJECT, STRING_FIELD_TYPES, true, ValueRequiredTypes.None);
          ++depth;
          AppendSingleTemplate(fieldSet.Templates);
          AppendMultiTemplate(fieldSet.Templates, depth);
        }

        // The root receives a Single template and both set templates at depth 1. The Multi and
        // Object templates that CustomFieldsBuilder looks up come from here.
        AppendSingleTemplate(upload_field_set.Templates);
        AppendMultiTemplate(upload_field_set.Templates, 1);
        AppendObjectTemplate(upload_field_set.Templates, 1);
        return ActionResult.Success;
      }

      internal static void AppendSingleTemplate(IFieldTemplates templates)
      {
        templates.AddField(SINGLE, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.None);
      }
    }

    /// <summary>
    /// Turns server metadata definitions into custom field definitions. Single definitions become
    /// string fields, collections become sets built from the Multi template and filled with their
    /// one member definition, and objects become sets built from the Object template and filled
    /// with their members, recursively.
    /// </summary>
    private class CustomFieldsBuilder
    {
      private readonly ILogger _logger;

      /// <summary>
      /// The context is passed in as the logger; a null logger is rejected at once rather than
      /// failing at the first log call.
      /// </summary>
      public CustomFieldsBuilder(ILogger logger)
      {
        this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
      }

      public void Build(
        IEnumerable<MetadataDefinitionModel> metadata_definitions,
        ICustomFields target_view)
      {
        this.FillObject(metadata_definitions, target_view);
      }

      private static void ThrowUnsupportedFieldViewTypeException(
        IFieldsView<IFieldDefinitionObject> target_view)
      {
        throw new Exception("Field view type '" + target_view.GetType().Name + "' is not supported.");
      }

      /// <summary>
      /// A single definition whose id already exists in the target is skipped, so a user-made field
      /// of that name is kept. A new field is added as an optional string field through whichever
      /// of the two supported view types the target is.
      /// </summary>
      private void AppendSingle(
        SingleMetadataDefinitionModel single_definition,
        IFieldsView<IFieldDefinitionObject> target_view)
      {
        if (target_view.Contains(single_definition.Id))
        {
          this._logger.LogDebugMessage(LogLevel.Trace, "Skipping single metadata definition '" + single_definition.Id + "', a custom field with this name already exists");
        }
        else
        {
          this._logger.LogDebugMessage(LogLevel.Trace, "Adding single metadata definition '" + single_definition.Id + "'");
          if (target_view is ICustomFields customFields)
            customFields.AddField(single_definition.Id, "", false, BaseFields.STRING_FIELD_TYPES, BaseFields.FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.None, false);
          else if (target_view is IFieldSetDefinition parentDefinition)
            parentDefinition.AddField(single_definition.Id, "", false, BaseFields.STRING_FIELD_TYPES, BaseFields.FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.None, false);
          else
            ThrowUnsupportedFieldViewTypeException(target_view);
        }
      }

      /// <summary>
      /// Either reuses an existing Multi-based set of the same id or creates one from the Multi
      /// template. In both cases the set is then filled with the collection's member definition, so
      /// members whose names already exist inside it are skipped by the append methods.
      /// </summary>
      private void AppendCollection(
        CollectionMetadataDefinitionModel collection_definition,
        IFieldsView<IFieldDefinitionObject> target_view)
      {
        IFieldSetDefinition fieldSetDefinition = null;
        if (target_view.Contains(collection_definition.Id))
        {
          this._logger.LogDebugMessage(LogLevel.Trace, "Not adding collection metadata definition '" + collection_definition.Id + "', a custom field with this name already exists");
          fieldSetDefinition = target_view[collection_definition.Id] as IFieldSetDefinition;
          // An existing field of the same name is reused only if it was made from the Multi
          // template; anything else, a single field too, is left untouched and its members are
          // not filled.
          if (fieldSetDefinition?.TemplateName != BaseFields.MULTI)
          {
            this._logger.LogDebugMessage(LogLevel.Warning, "Collection field set '" + collection_definition.Id + "' is not derrived from Multi template");
            return;
          }
        }
        else
        {
          this._logger.LogDebugMessage(LogLevel.Trace, "Adding collection metadata definition '" + collection_definition.Id + "'");
          if (target_view is ICustomFields customFields)
          {
            // At the root the template comes from the custom fields' template tree; under a nested
            // set it comes from that set's own templates, so the Multi template must exist at that
            // level.
            IReadOnlyFieldSetDefinition template = customFields.Templates.FieldSets[BaseFields.MULTI];
            fieldSetDefinition = customFields.AddFieldSet(collection_definition.Id, template, ValueRequiredTypes.None);
          }
          else if (target_view is IFieldSetDefinition parentDefinition)
          {
            IFieldSetDefinition template = parentDefinition.Templates.FieldSets[BaseFields.MULTI];
            fieldSetDefinition = parentDefinition.AddFieldSet(collection_definition.Id, template, ValueRequiredTypes.None);
          }
          else
            ThrowUnsupportedFieldViewTypeException(target_view);
        }
        // A collection definition has one Member, wrapped in an array so that the same dispatch in
        // FillObject can be reused.
        this.FillObject(new MetadataDefinitionModel[]
        {
          collection_definition.Member
        }, fieldSetDefinition);
      }

      /// <summary>
      /// Works like AppendCollection but uses the Object template and fills the set with every
      /// member definition. For example, Object "Address" with Single "City" yields a set Address
      /// holding a field City.
      /// </summary>
      private void AppendObject(
        ObjectMetadataDefinitionModel object_definition,
        IFieldsView<IFieldDefinitionObject> target_view)
      {
        IFieldSetDefinition fieldSetDefinition = null;
        if (target_view.Contains(object_definition.Id))
        {
          this._logger.LogDebugMessage(LogLevel.Trace, "Not adding object metadata definition '" + object_definition.Id + "', a custom field with this name already exists");
          fieldSetDefinition = target_view[object_definition.Id] as IFieldSetDefinition;
          // Only an existing field made from the Object template is reused for filling; a single
          // field of the same name is left untouched.
          if (fieldSetDefinition?.TemplateName != BaseFields.OBJECT)
          {
            this._logger.LogDebugMessage(LogLevel.Warning, "Object field set '" + object_definition.Id + "' is not derrived from Object template");
            return;
          }
        }
        else
        {
          this._logger.LogDebugMessage(LogLevel.Trace, "Adding object metadata definition '" + object_definition.Id + "'");
          if (target_view is ICustomFields customFields)
          {
            IReadOnlyFieldSetDefinition template = customFields.Templates.FieldSets[BaseFields.OBJECT];
            fieldSetDefinition = customFields.AddFieldSet(object_definition.Id, template, ValueRequiredTypes.None);
          }
          else if (target_view is IFieldSetDefinition parentDefinition)
          {
            IFieldSetDefinition template = parentDefinition.Templates.FieldSets[BaseFields.OBJECT];
            fieldSetDefinition = parentDefinition.AddFieldSet(object_definition.Id, template, ValueRequiredTypes.None);
          }
          else
            ThrowUnsupportedFieldViewTypeException(target_view);
        }
        this.FillObject(object_definition.Members, fieldSetDefinition);
      }

      /// <summary>
      /// Dispatches each definition by its model type. A definition that is not single, collection
      /// or object is silently skipped, and definitions are applied in the order given.
      /// </summary>
      private void FillObject(
        IEnumerable<MetadataDefinitionModel> child_metadata_definitions,
        IFieldsView<IFieldDefinitionObject> object_view)
      {
        foreach (MetadataDefinitionModel childMetadataDefinition in child_metadata_definitions)
        {
          if (childMetadataDefinition is SingleMetadataDefinitionModel single_definition)
            this.AppendSingle(single_definition, object_view);
          else if (childMetadataDefinition is CollectionMetadataDefinitionModel collection_definition)
            this.AppendCollection(collection_definition, object_view);
          else if (childMetadataDefinition is ObjectMetadataDefinitionModel object_definition)
            this.AppendObject(object_definition, object_view);
        }
      }
    }
  }
}
