// Stand-in for the host's connector SDK: the connector contract, settings and context, written
// from the calls that src/ makes. The context logs to a writer and the form tools read the user's
// choices from standard input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
    public enum ActionResult
    {
        Success,
        OKWithChange = Success,
        Ok = Success,
        Complete = Success,
        Nothing,
        OKWithoutChange = Nothing,
        Failure,
        Failed = Failure,
        Cancelled,
        Cancel = Cancelled,
        Return = Cancelled,
        Error,
        NotSupported
    }

    public enum ConnectorTextBoxValidations { None }

    public enum ConnectorBrowseButtons { None }

    public enum ConnectorEditModes { None }

    public enum KfiFieldTypes { Dropdown, Browse }

    public interface IConnector
    {
        string Id { get; }
        string DisplayName { get; }
        string Description { get; }
        string DocumentationPath { get; }

        void RegisterActions(IContext context, IConnectorActions actions);
        bool SettingDefinitions(IContext context, ISettings setting_definitions);
        ActionResult Heartbeat(IContext context);
        ActionResult Load(IContext context);
        ActionResult Unload(IContext context);
    }

    public interface IConnectorActions
    {
        void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : TInterface;
    }

    public interface IContext : ILogger
    {
        IFormTools FormTools { get; }
        object OwnerWindow { get; }

        void LogUserErrorMessage(string message, params object[] args);
        string ReplacePlaceholders(string text);
    }

    public interface IFormTools
    {
        ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, string current_value, out string selected_value, ISetting position, object owner);
        int ShowCustomMessageBox(string text, string caption, List<CustomMessageBoxButton> buttons, CustomMessageBoxIcons icon, int default_button, int cancel_button, object owner);
    }

    public interface ISettingBase
    {
        string Value { get; }
        bool Checked { get; }
    }

    public interface ISetting : ISettingBase
    {
        string Id { get; }
        bool Visible { get; set; }
    }

    public interface ISettings
    {
        ISetting this[string id] { get; }
        bool Contains(string id);
        event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

        void AddTextSetting(string id, string name, string description, ConnectorTextBoxValidations validation, string default_value, string category, string help);
        void AddCheckBoxSetting(string id, string name, string description, string checked_value = "true", string unchecked_value = "false", bool default_checked = false, string category = "", string help = "");
        void AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons buttons = ConnectorBrowseButtons.None, ConnectorEditModes edit_mode = ConnectorEditModes.None, string default_value = "", string category = "", string help = "");
    }

    public class SettingBrowsingEventArgs : EventArgs
    {
        public SettingBrowsingEventArgs(IContext context, ISettings connection_settings, ISettings action_settings, ISetting current_setting)
        {
            Context = context;
            ConnectionSettings = connection_settings;
            ActionSettings = action_settings;
            CurrentSetting = current_setting;
        }

        public IContext Context { get; }
        public ISettings ConnectionSettings { get; }
        public ISettings ActionSettings { get; }
        public ISetting CurrentSetting { get; }
        public string NewValue { get; set; }
        public bool Cancel { get; set; }
    }

    /// <summary>A setting as the host keeps it: its definition and the value the user gave.</summary>
    public class Setting : ISetting
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Value { get; set; }
        public string CheckedValue { get; set; }
        public bool Visible { get; set; } = true;
        public bool Checked => CheckedValue != null && Value == CheckedValue;
    }

    public class Settings : ISettings, IEnumerable<Setting>
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public ISetting this[string id] => _settings.FirstOrDefault(s => s.Id == id);

        public bool Contains(string id) => this[id] != null;

        public event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

        /// <summary>What the host does when the user presses a browse setting's button.</summary>
        public SettingBrowsingEventArgs RaiseSettingBrowsing(IContext context, ISettings connection_settings, string id)
        {
            var args = new SettingBrowsingEventArgs(context, connection_settings, this, this[id]);
            SettingBrowsing?.Invoke(this, args);
            return args;
        }

        public void AddTextSetting(string id, string name, string description, ConnectorTextBoxValidations validation, string default_value, string category, string help)
        {
            _settings.Add(new Setting { Id = id, Kind = "Text", Value = default_value });
        }

        public void AddCheckBoxSetting(string id, string name, string description, string checked_value = "true", string unchecked_value = "false", bool default_checked = false, string category = "", string help = "")
        {
            _settings.Add(new Setting { Id = id, Kind = "CheckBox", CheckedValue = checked_value, Value = default_checked ? checked_value : unchecked_value });
        }

        public void AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons buttons = ConnectorBrowseButtons.None, ConnectorEditModes edit_mode = ConnectorEditModes.None, string default_value = "", string category = "", string help = "")
        {
            _settings.Add(new Setting { Id = id, Kind = "Browse", Value = default_value });
        }

        public IEnumerator<Setting> GetEnumerator() => _settings.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The host's context: its log, its variables for placeholders and its form tools.</summary>
    public class Context : IContext
    {
        private readonly TextWriter _log;

        public Context(TextWriter log)
        {
            _log = log;
        }

        public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>();
        public IFormTools FormTools { get; set; } = new FormTools();
        public object OwnerWindow { get; set; }

        public void LogDebugMessage(LogLevel log_level, string message, params object[] args)
        {
            _log.WriteLine($"[{log_level}] " + (args.Length > 0 ? string.Format(message, args) : message));
        }

        public void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false)
        {
            for (var e = ex; e != null; e = log_inner_exceptions ? e.InnerException : null)
            {
                _log.WriteLine($"[{log_level}] {e.GetType().Name}: {e.Message}");
            }
        }

        public void LogUserErrorMessage(string message, params object[] args)
        {
            _log.WriteLine("[User error] " + (args.Length > 0 ? string.Format(message, args) : message));
        }

        public string ReplacePlaceholders(string text)
        {
            if (text == null)
            {
                return null;
            }

            return Regex.Replace(text, @"\{([^{}]+)\}", m => Variables.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
        }
    }
}
