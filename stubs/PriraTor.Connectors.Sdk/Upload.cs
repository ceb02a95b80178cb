// Stand-in for the host's connector SDK: upload field definitions, field values and document
// references, written from the calls that src/ makes. A field set holds every field that its
// definition defines, with its default value, plus the fields and sets the host adds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Client.Actions.Upload
{
    public enum ValueRequiredTypes { None }

    public enum DocumentReferenceTypes { Reference, Modeless }

    public interface IDocumentInfo
    {
    }

    public interface IDocumentReferenceCollection
    {
        void Add(string key, string name, string value, string display_value, string search_value, DocumentReferenceTypes type);
    }

    public class DocumentReference
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public DocumentReferenceTypes Type { get; set; }
    }

    public class DocumentReferenceCollection : List<DocumentReference>, IDocumentReferenceCollection
    {
        public void Add(string key, string name, string value, string display_value, string search_value, DocumentReferenceTypes type)
        {
            Add(new DocumentReference { Key = key, Name = name, Value = value, Type = type });
        }
    }

    public interface IFieldsView<T> : IEnumerable<T>
    {
        T this[string name] { get; }
        bool Contains(string name);
    }

    public class FieldsView<T> : IFieldsView<T> where T : class
    {
        protected readonly List<T> Items;
        private readonly Func<T, string> _nameOf;

        public FieldsView(Func<T, string> name_of, IEnumerable<T> items = null)
        {
            _nameOf = name_of;
            Items = new List<T>(items ?? Enumerable.Empty<T>());
        }

        public T this[string name] => Items.FirstOrDefault(i => _nameOf(i) == name);

        public bool Contains(string name) => this[name] != null;

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IReadOnlyFieldDefinitionObject
    {
        string Name { get; }
        string TemplateName { get; }
    }

    public interface IFieldDefinitionObject : IReadOnlyFieldDefinitionObject
    {
    }

    public interface IReadOnlyFieldSetDefinition : IReadOnlyFieldDefinitionObject
    {
    }

    public interface IFieldDefinitions : IFieldsView<IFieldDefinitionObject>
    {
        void AddField(string name, string default_value, bool read_only, IEnumerable<string> field_types, string field_type, int min_length = 0, int max_length = 0, ValueRequiredTypes value_required = ValueRequiredTypes.None, bool browsable = false);
        IFieldSetDefinition AddFieldSet(string name, IEnumerable<string> field_types, bool allow_new_items = false, ValueRequiredTypes value_required = ValueRequiredTypes.None);
    }

    public interface IFieldTemplates : IFieldDefinitions
    {
        IFieldsView<IFieldSetDefinition> FieldSets { get; }
    }

    public interface ICustomFields : IFieldDefinitions
    {
        IFieldTemplates Templates { get; }
        IFieldSetDefinition AddFieldSet(string name, IReadOnlyFieldSetDefinition template, ValueRequiredTypes value_required = ValueRequiredTypes.None);
    }

    public interface IFieldSetDefinition : IReadOnlyFieldSetDefinition, IFieldDefinitionObject, ICustomFields
    {
        IEnumerable<string> AvailableFieldTypes { get; set; }
        bool AllowArbitraryFieldNameEntry { get; set; }
    }

    public class FieldDefinition : IFieldDefinitionObject
    {
        public string Name { get; set; }
        public string TemplateName { get; set; }
        public string DefaultValue { get; set; }
    }

    /// <summary>
    /// A field set definition, the custom fields of an upload, or a set of templates (whose items
    /// are each their own template).
    /// </summary>
    public class FieldSetDefinition : FieldsView<IFieldDefinitionObject>, IFieldSetDefinition, IFieldTemplates
    {
        private readonly bool _holdsTemplates;
        private IFieldTemplates _templates;

        public FieldSetDefinition(string name, string template_name = null, bool holds_templates = false)
            : base(i => i.Name)
        {
            Name = name;
            TemplateName = template_name;
            _holdsTemplates = holds_templates;
        }

        public string Name { get; }
        public string TemplateName { get; }
        public IEnumerable<string> AvailableFieldTypes { get; set; }
        public bool AllowArbitraryFieldNameEntry { get; set; }

        public IFieldTemplates Templates
        {
            get => _templates ??= new FieldSetDefinition(Name, holds_templates: true);
            set => _templates = value;
        }

        public IFieldsView<IFieldSetDefinition> FieldSets => new FieldsView<IFieldSetDefinition>(i => i.Name, Items.OfType<IFieldSetDefinition>());

        public void AddField(string name, string default_value, bool read_only, IEnumerable<string> field_types, string field_type, int min_length = 0, int max_length = 0, ValueRequiredTypes value_required = ValueRequiredTypes.None, bool browsable = false)
        {
            Items.Add(new FieldDefinition { Name = name, TemplateName = _holdsTemplates ? name : null, DefaultValue = default_value });
        }

        public IFieldSetDefinition AddFieldSet(string name, IEnumerable<string> field_types, bool allow_new_items = false, ValueRequiredTypes value_required = ValueRequiredTypes.None)
        {
            var definition = new FieldSetDefinition(name, _holdsTemplates ? name : null) { AvailableFieldTypes = field_types };
            Items.Add(definition);
            return definition;
        }

        /// <summary>Adds a copy of the template under a new name; the copy keeps the template's name.</summary>
        public IFieldSetDefinition AddFieldSet(string name, IReadOnlyFieldSetDefinition template, ValueRequiredTypes value_required = ValueRequiredTypes.None)
        {
            var definition = Copy((FieldSetDefinition)template, name, template?.Name);
            Items.Add(definition);
            return definition;
        }

        private static FieldSetDefinition Copy(FieldSetDefinition source, string name, string template_name)
        {
            var copy = new FieldSetDefinition(name, template_name) { AvailableFieldTypes = source?.AvailableFieldTypes };
            if (source != null)
            {
                copy._templates = source._templates;
                copy.Items.AddRange(source.Items.Select(i => i is FieldSetDefinition set ? Copy(set, set.Name, set.TemplateName) : i));
            }
            return copy;
        }
    }

    public interface IFieldObject
    {
        string Name { get; }
        bool IsIgnored { get; }
    }

    public interface ITargetField : IFieldObject
    {
        string Value { get; }
    }

    public interface IFieldSet : IFieldObject, IEnumerable<IFieldObject>
    {
        IFieldSet Parent { get; }
        IReadOnlyFieldSetDefinition Definition { get; }
        IFieldsView<ITargetField> Fields { get; }
        IEnumerable<IFieldSet> FieldSets { get; }
        IFieldsView<IFieldSet> BuiltinFieldSets { get; }
        IEnumerable<ITargetField> CustomFields { get; }
        IEnumerable<IFieldSet> CustomFieldSets { get; }
    }

    public class TargetField : ITargetField
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsIgnored { get; set; }
        public bool IsCustom { get; set; }
    }

    /// <summary>The values of a field set, made from its definition.</summary>
    public class FieldSet : FieldsView<IFieldObject>, IFieldSet
    {
        public FieldSet(string name, IReadOnlyFieldSetDefinition definition, FieldSet parent = null, bool is_custom = false)
            : base(i => i.Name)
        {
            Name = name;
            Definition = definition;
            Parent = parent;
            IsCustom = is_custom;
            foreach (var item in (IEnumerable<IFieldDefinitionObject>)definition ?? Enumerable.Empty<IFieldDefinitionObject>())
            {
                Add(item, false);
            }
        }

        public string Name { get; }
        public bool IsIgnored { get; set; }
        public bool IsCustom { get; }
        public IFieldSet Parent { get; }
        public IReadOnlyFieldSetDefinition Definition { get; }

        public IFieldsView<ITargetField> Fields => new FieldsView<ITargetField>(i => i.Name, Items.OfType<ITargetField>());
        public IEnumerable<IFieldSet> FieldSets => Items.OfType<IFieldSet>();
        public IFieldsView<IFieldSet> BuiltinFieldSets => new FieldsView<IFieldSet>(i => i.Name, Items.OfType<FieldSet>().Where(s => !s.IsCustom));
        public IEnumerable<ITargetField> CustomFields => Items.OfType<TargetField>().Where(f => f.IsCustom);
        public IEnumerable<IFieldSet> CustomFieldSets => Items.OfType<FieldSet>().Where(s => s.IsCustom);

        /// <summary>Adds the field or set that a definition defines, with its default values.</summary>
        public IFieldObject Add(IFieldDefinitionObject definition, bool is_custom)
        {
            IFieldObject item = definition is IReadOnlyFieldSetDefinition set
                ? new FieldSet(set.Name, set, this, is_custom)
                : new TargetField { Name = definition.Name, Value = (definition as FieldDefinition)?.DefaultValue, IsCustom = is_custom };
            Items.Add(item);
            return item;
        }

        /// <summary>Adds a field set made from a template, under a name of its own.</summary>
        public FieldSet AddFieldSet(string name, IReadOnlyFieldSetDefinition template, bool is_custom)
        {
            var set = new FieldSet(name, template, this, is_custom);
            Items.Add(set);
            return set;
        }

        /// <summary>Sets a field's value, adding the field when its definition has none of that name.</summary>
        public void SetValue(string name, string value)
        {
            if (!(Fields[name] is TargetField field))
            {
                field = new TargetField { Name = name, IsCustom = Parent == null };
                Items.Add(field);
            }
            field.Value = value;
        }
    }
}
