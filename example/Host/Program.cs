// The example host: does the document-capture host's part and no more. It loads the plug-in,
// fills its settings and fields from an INI file, and runs one of its actions; the host's log goes
// to standard error, and the dialogs read the user's choices from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;

namespace Host
{
    /// <summary>Keeps each registered factory under its action's id.</summary>
    public class ConnectorActions : IConnectorActions
    {
        /// <summary>
        /// Maps each action id to the interface it was registered under, its descriptor and its
        /// factory; registering the same id again replaces the earlier entry.
        /// </summary>
        public Dictionary<string, (Type Interface, ActionDescriptorAttribute Descriptor, Func<object> Factory)> Actions { get; } =
            new Dictionary<string, (Type, ActionDescriptorAttribute, Func<object>)>();

        public void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : TInterface
        {
            var descriptor = typeof(TImplementation).GetCustomAttribute<ActionDescriptorAttribute>();
            // The lambda turns the typed factory into a Func<object>, so one dictionary holds
            // every implementation type; nothing is built until Run calls Factory.
            Actions[descriptor.Id] = (typeof(TInterface), descriptor, () => factory());
        }
    }

    public static class Program
    {
        /// <summary>
        /// Exit code 2 means too few arguments, 1 a failed action or any exception, and 0 success.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Host.exe PLUGIN.dll SETTINGS.ini COMMAND [ACTION] [NAME]");
                return 2;
            }
            try
            {
                // From the third argument on comes the command: command[0] names it, command[1] is
                // the action id and command[2] the name.
                return Run(args[0], ReadIni(args[1]), args.Skip(2).ToArray(), Console.Out, Console.Error);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>The sections of an INI file, each a list of its keys and values in file order.</summary>
        public static Dictionary<string, List<KeyValuePair<string, string>>> ReadIni(string path)
        {
            var sections = new Dictionary<string, List<KeyValuePair<string, string>>>();
            // Keys before the first section header go into this list, which is never stored, so
            // they are dropped.
            var section = new List<KeyValuePair<string, string>>();
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != ';' && l[0] != '#'))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The chained assignment also makes the new list the target of the keys that
                    // follow; a header seen twice replaces its earlier list, and the keys under
                    // its first occurrence are lost.
                    sections[line.Substring(1, line.Length - 2)] = section = new List<KeyValuePair<string, string>>();
                }
                else if (line.Contains("="))
                {
                    // Only the first '=' splits, so "filter = a=b" gives key "filter" and value
                    // "a=b". A line that is neither a header nor holds '=' is ignored.
                    var pos = line.IndexOf('=');
                    section.Add(new KeyValuePair<string, string>(line.Substring(0, pos).Trim(), line.Substring(pos + 1).Trim()));
                }
            }
            return sections;
        }

        public static int Run(string plugin_path, Dictionary<string, List<KeyValuePair<string, string>>> ini, string[] command, TextWriter output, TextWriter log)
        {
            // A missing section reads as an empty list, so every section of the INI file is
            // optional.
            List<KeyValuePair<string, string>> Section(string name) => ini.TryGetValue(name, out var values) ? values : new List<KeyValuePair<string, string>>();

            var plugin = Assembly.LoadFrom(plugin_path);
            // The first non-abstract IConnector type in the plug-in is built through its
            // parameterless constructor; if there is none, First throws and Main reports it.
            var connector = (IConnector)Activator.CreateInstance(plugin.GetTypes().First(t => typeof(IConnector).IsAssignableFrom(t) && !t.IsAbstract));
            var context = new Context(log);
            // Set before Load, so placeholders resolve from the plug-in's first call on.
            foreach (var variable in Section("variables"))
            {
                context.Variables[variable.Key] = variable.Value;
            }

            // Outside the try, so Unload runs only once Load has returned; Load's result is not
            // checked.
            connector.Load(context);
            try
            {
                log.WriteLine($"{connector.DisplayName} heartbeat: {Describe(connector.Heartbeat(context))}");
                var connection_settings = new Settings();
                connector.SettingDefinitions(context, connection_settings);
                // Must follow SettingDefinitions, since Fill writes only settings that already
                // exist and logs every other key as left out.
                Fill(connection_settings, Section("connection"), log);
                var actions = new ConnectorActions();
                connector.RegisterActions(context, actions);

                // Needs no action id; prints id, name, interface and description for each
                // registered action.
                if (command[0] == "actions")
                {
                    foreach (var action in actions.Actions.Values)
                    {
                        output.WriteLine($"{action.Descriptor.Id}\t{action.Descriptor.Name}\t{action.Interface.Name}\t{action.Descriptor.Description}");
                    }
                    return 0;
                }

                if (command.Length < 2 || !actions.Actions.TryGetValue(command[1], out var registered))
                {
                    throw new ArgumentException($"'{command[0]}' needs the id of a registered action.");
                }
                var instance = registered.Factory();
                // Defined by whichever of IUploadDocument and IKfiBrowse the instance implements;
                // with neither, the settings stay empty and each [action] key is logged as left
                // out.
                var action_settings = new Settings();
                (instance as IUploadDocument)?.SettingDefinitions(context, action_settings);
                (instance as IKfiBrowse)?.SettingDefinitions(context, action_settings);
                Fill(action_settings, Section("action"), log);
                // Read per command: the document path for upload, the field name for browse-field,
                // the setting id for browse-setting and the first display value for kfi; settings
                // and fields ignore it.
                var name = command.Length > 2 ? command[2] : null;
                return RunAction(command[0], instance, name, context, connection_settings, action_settings, Section("fields"), output) ? 0 : 1;
            }
            finally
            {
                // Runs on every path after Load, including the early return of "actions" and any
                // exception.
                connector.Unload(context);
            }
        }

        private static bool RunAction(string command, object action, string name, Context context, Settings connection_settings, Settings action_settings, List<KeyValuePair<string, string>> field_values, TextWriter output)
        {
            var upload = action as IUploadDocument;
            ActionResult result;

            // The builtin fields, then the custom fields that the plug-in builds on a field set of
            // the top-level values.
            (FieldSetDefinition, FieldSetDefinition) DefineFields(TextWriter report)
            {
                var definition = new FieldSetDefinition("Upload");
                report.WriteLine("GetBuiltinUploadFields: " + Describe(upload.GetBuiltinUploadFields(context, connection_settings, action_settings, definition)));
                var custom_fields = new FieldSetDefinition("Custom") { Templates = definition.Templates };
                // BuildFieldSet is evaluated as an argument, before GetCustomUploadFields runs, so
                // the plug-in sees the builtin fields and top-level values, not the custom fields
                // it is about to add.
                report.WriteLine("GetCustomUploadFields: " + Describe(upload.GetCustomUploadFields(context, connection_settings, action_settings, BuildFieldSet(definition, custom_fields, TopLevel(field_values)), custom_fields)));
                return (definition, custom_fields);
            }
            switch (command)
            {
                case "settings":
                    // Printed after Fill, so a value is the INI one where [connection] or [action]
                    // gave it and the plug-in's default otherwise; invisible settings get a
                    // trailing "hidden".
                    foreach (var (scope, settings) in new[] { ("connection", connection_settings), ("action", action_settings) })
                    {
                        foreach (var setting in settings)
                        {
                            output.WriteLine($"{scope}\t{setting.Id}\t{setting.Kind}\t{setting.Value}" + (setting.Visible ? "" : "\thidden"));
                        }
                    }
                    return true;
                case "fields":
                {
                    var (definition, custom_fields) = DefineFields(output);
                    output.WriteLine("builtin:");
                    PrintDefinitions(output, definition, "  ");
                    output.WriteLine("templates:");
                    PrintDefinitions(output, definition.Templates, "  ");
                    output.WriteLine("custom:");
                    PrintDefinitions(output, custom_fields, "  ");
                    return true;
                }
                case "upload":
                {
                    // The field calls report to TextWriter.Null, so the output holds only the
                    // upload result and the references.
                    var (definition, custom_fields) = DefineFields(TextWriter.Null);
                    var references = new DocumentReferenceCollection();
                    // This set gets all of [fields], nested paths included, because the custom
                    // fields and templates are defined by now; the index file path and document
                    // info are passed as null.
                    result = upload.UploadDocument(context, connection_settings, action_settings, BuildFieldSet(definition, custom_fields, field_values), name, null, references, null);
                    output.WriteLine("UploadDocument: " + Describe(result));
                    foreach (var reference in references)
                    {
                        output.WriteLine($"{reference.Key}\t{reference.Name}\t{reference.Value}\t{reference.Type}");
                    }
                    // Only Success counts: a Nothing result also exits with 1.
                    return result == ActionResult.Success;
                }
                case "browse-field":
                {
                    var definition = new FieldSetDefinition("Upload");
                    upload.GetBuiltinUploadFields(context, connection_settings, action_settings, definition);
                    // Builtin fields and top-level values only; GetCustomUploadFields is never
                    // called here, so the custom definition stays empty.
                    var field_set = BuildFieldSet(definition, new FieldSetDefinition("Custom"), TopLevel(field_values));
                    var value = field_set.Fields[name]?.Value;
                    result = upload.BrowseStaticFieldValue(context, connection_settings, action_settings, field_set, name, ref value);
                    output.WriteLine("BrowseStaticFieldValue: " + Describe(result));
                    output.WriteLine($"{name} = {value}");
                    // Only Failure and Error fail, so a Cancelled or NotSupported browse still
                    // exits with 0.
                    return result != ActionResult.Failure && result != ActionResult.Error;
                }
                case "browse-setting":
                {
                    // Does what pressing the setting's browse button does: the plug-in's
                    // SettingBrowsing handlers get the arguments and may set NewValue or Cancel.
                    var browsing = action_settings.RaiseSettingBrowsing(context, connection_settings, name);
                    output.WriteLine(browsing.Cancel ? "Cancelled" : $"{name} = {browsing.NewValue ?? action_settings[name]?.Value}");
                    return !browsing.Cancel;
                }
                case "kfi":
                {
                    // The field is filled as its type asks: a dropdown from the values fetched, a
                    // browse field through its dialog.
                    var kfi = (IKfiBrowse)action;
                    // Starts with the name if one was given; the plug-in fills the list, and it is
                    // printed afterwards.
                    var display_values = name == null ? new List<string>() : new List<string> { name };
                    kfi.GetKfiFieldType(context, connection_settings, action_settings, out var field_type);
                    var browse = field_type == KfiFieldTypes.Browse;
                    result = browse
                        ? kfi.ShowBrowseDialog(context, connection_settings, action_settings, display_values, new List<string>())
                        : kfi.GetFieldValues(context, connection_settings, action_settings, display_values, new List<string>());
                    output.WriteLine((browse ? "ShowBrowseDialog: " : "GetFieldValues: ") + Describe(result));
                    output.WriteLine("display values: " + string.Join(", ", display_values));
                    return result == ActionResult.Success;
                }
                default:
                    // Main reports it; by then the finally in Run has already called Unload.
                    throw new ArgumentException($"Unknown command '{command}'.");
            }
        }

        /// <summary>
        /// Enum aliases share their base member's value, so Ok, OKWithChange and Complete all print
        /// "Success"; NotSupported and any value outside the enum fall to the default.
        /// </summary>
        public static string Describe(ActionResult result)
        {
            switch (result)
            {
                case ActionResult.Success: return "Success";
                case ActionResult.Nothing: return "Nothing";
                case ActionResult.Failure: return "Failure";
                case ActionResult.Cancelled: return "Cancelled";
                case ActionResult.Error: return "Error";
                default: return "NotSupported";
            }
        }

        /// <summary>
        /// Applied in file order, so a key given twice ends with its last value.
        /// </summary>
        private static void Fill(Settings settings, List<KeyValuePair<string, string>> values, TextWriter log)
        {
            foreach (var value in values)
            {
                // The indexer returns ISetting, whose Value cannot be set, so the pattern fetches
                // the Setting to write to; an unknown id gives null, which fails the pattern.
                if (settings[value.Key] is Setting setting)
                {
                    setting.Value = value.Value;
                }
                else
                {
                    log.WriteLine($"[Host] setting '{value.Key}' is not defined and is left out");
                }
            }
        }

        /// <summary>
        /// The upload field set: the builtin and custom fields with their defaults, then the values
        /// of [fields]. A key is a path: "Notes/Note1:Note/Title" makes the set Note1 from the
        /// template Note inside Notes; "Tags#2:Multi/Tag" makes a second set named Tags.
        /// </summary>
        public static FieldSet BuildFieldSet(FieldSetDefinition definition, FieldSetDefinition custom_fields, IEnumerable<KeyValuePair<string, string>> values)
        {
            var root = new FieldSet(definition.Name, definition);
            foreach (var custom_field in custom_fields)
            {
                root.Add(custom_field, true);
            }
            // Caches each set by the path that led to it, so keys sharing a prefix reach one set:
            // "Notes/Note1:Note/Title" and "Notes/Note1:Note/Body" both fill the same Note1.
            var sets = new Dictionary<string, FieldSet>();
            foreach (var value in values)
            {
                // All parts but the last lead to a set and the last names the field; a key without
                // '/' sets a field of the root.
                var parts = value.Key.Split('/');
                var set = root;
                var path = "";
                foreach (var part in parts.Take(parts.Length - 1))
                {
                    path += "/" + part;
                    if (!sets.TryGetValue(path, out var next))
                    {
                        // The name stops at ':' and '#': "Tags#2:Multi" gives "Tags". The number
                        // after '#' is never read; it only gives the part a path of its own, so
                        // its template makes a further set.
                        var name = part.Split(':')[0].Split('#')[0];
                        // Looked up in the templates of the current set's definition, so a nested
                        // template has to be defined inside its parent set.
                        var template = part.Contains(":") ? ((FieldSetDefinition)set.Definition).Templates.FieldSets[part.Split(':')[1]] : null;
                        // A template adds a new set, with the last argument true only when the
                        // current set is the root; without one, the part must name a set already
                        // there, else an ArgumentException is thrown.
                        next = sets[path] = template != null
                            ? set.AddFieldSet(name, template, set == root)
                            : set.FieldSets.OfType<FieldSet>().FirstOrDefault(s => s.Name == name) ?? throw new ArgumentException($"'{part}' names no field set or template");
                    }
                    set = next;
                }
                set.SetValue(parts.Last(), value.Value);
            }
            return root;
        }

        /// <summary>The values outside field sets, which are all there is before the custom fields are known.</summary>
        private static IEnumerable<KeyValuePair<string, string>> TopLevel(List<KeyValuePair<string, string>> values) => values.Where(v => !v.Key.Contains("/"));

        /// <summary>
        /// Recurses into sets two spaces deeper per level; a set's templates follow its fields
        /// under a "templates:" line, four spaces deeper.
        /// </summary>
        private static void PrintDefinitions(TextWriter output, IEnumerable<IFieldDefinitionObject> definitions, string indent)
        {
            foreach (var item in definitions)
            {
                if (item is FieldSetDefinition set)
                {
                    // A set Note1 built from template Note prints "Note1 (set from Note)"; one
                    // without a template name prints "(set)".
                    output.WriteLine($"{indent}{set.Name} (set{(set.TemplateName == null ? "" : " from " + set.TemplateName)})");
                    PrintDefinitions(output, set, indent + "  ");
                    if (set.Templates.Any())
                    {
                        output.WriteLine(indent + "  templates:");
                        PrintDefinitions(output, set.Templates, indent + "    ");
                    }
                }
                else
                {
                    // Items that are not a FieldDefinition print with an empty default.
                    output.WriteLine($"{indent}{item.Name} = {(item as FieldDefinition)?.DefaultValue}");
                }
            }
        }
    }
}
