// Stand-in for the host SDK's common helpers: localized strings (ThermoScientific.Localization), logger
// creation (ThermoScientific.Logging), property notification and image types (ThermoScientific.Utils), the persisted-setting
// attribute, collection helpers and timers (Aspex.Internal.SDK, Aspex.Internal), optional values
// (ThermoScientific.Utils.Option) and the crash file writer (FEI.Common.CrashHandling).
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ThermoScientific.Localization
{
    /// <summary>A format and its arguments, formatted for a culture when shown.</summary>
    public class LocalizedString
    {
        private readonly string _format;
        private readonly object[] _args;

        public LocalizedString(string format, params object[] args)
        {
            _format = format ?? string.Empty;
            _args = args ?? new object[0];
        }

        public LocalizedString(LocalizedString format, params object[] args) : this(format?.ToString(), args) { }

        public string ToString(CultureInfo culture)
        {
            if (_args.Length == 0)
                return _format;
            var args = _args.Select(a => a is LocalizedString l ? l.ToString(culture) : a).ToArray();
            return string.Format(culture, _format, args);
        }

        public override string ToString() => ToString(CultureInfo.CurrentCulture);

        public static implicit operator string(LocalizedString value) => value?.ToString();
    }
}

namespace ThermoScientific.Logging
{
    public static class LoggerManager
    {
        public static ILogger Create(Type type) => NullLoggerFactory.Instance.CreateLogger(type);
        public static ILogger<T> Create<T>() => NullLoggerFactory.Instance.CreateLogger<T>();
    }
}

namespace ThermoScientific.Utils
{
    using System.Collections.Generic;

    public class Notifies : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        /// <summary>Tells listeners that the named property changed.</summary>
        public void Announce(string propertyName) => OnPropertyChanged(propertyName);
    }

    public static class Utils
    {
        /// <summary>What a saved task image shows.</summary>
        public enum ImageTypes { None, Live, Stage, TaskStageStubImage }
    }

    /// <summary>One pass of an analysis named by its key, with its number.</summary>
    public class Pass
    {
        public Pass(string key, int value) { Key = key; Value = value; }
        public string Key { get; }
        public int Value { get; }
    }

    public static class StringExtensions
    {
        public static List<string> Split(this string text, string separator) => text.Split(new[] { separator }, StringSplitOptions.None).ToList();

        public static string ToParsableString(this IEnumerable<Pass> passes, string keyValueSeparator, string itemSeparator)
            => string.Join(itemSeparator, passes.Select(p => p.Key + keyValueSeparator + p.Value.ToString(CultureInfo.InvariantCulture)));
    }
}


namespace Aspex.Internal.SDK
{
    using System.Collections.Generic;
    using System.Reflection;

    public static class CollectionExtensions
    {
        public static void AddItems(this System.Collections.IList list, System.Collections.IEnumerable items)
        {
            foreach (var item in items)
                list.Add(item);
        }

        /// <summary>The items in the order of the given indices.</summary>
        public static IEnumerable<T> Reorder<T>(this IList<T> items, IEnumerable<int> order) => order.Select(i => items[i]);
    }

    /// <summary>Marks a task setting that is persisted in a recipe and copied with the task.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyData : Attribute { }

    /// <summary>The public properties of an object that carry one of the given attributes, as name and invariant text.</summary>
    public class ObjectSummary
    {
        public List<string[]> Properties { get; } = new List<string[]>();

        public static ObjectSummary Summarize(object value, Type[] attributeTypes)
        {
            var summary = new ObjectSummary();
            foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (attributeTypes.Any(a => property.IsDefined(a, true)))
                    summary.Properties.Add(new[] { property.Name, Convert.ToString(property.GetValue(value, null), CultureInfo.InvariantCulture) });
            return summary;
        }
    }
}

namespace ThermoScientific.Utils.Option
{
    /// <summary>A value or none; a null value converts to none.</summary>
    public struct Option<T>
    {
        private readonly T _value;
        private Option(T value) { _value = value; HasValue = value != null; }
        public static Option<T> None => default;
        public bool HasValue { get; }
        public T Value => HasValue ? _value : throw new InvalidOperationException("The option has no value.");
        public static implicit operator Option<T>(T value) => new Option<T>(value);
    }
}

namespace Aspex.Internal
{
    using System.Timers;

    public struct AsyncVoid { }

    /// <summary>A one-shot timer unless AutoReset is set.</summary>
    public class SynchronizingTimer
    {
        private readonly Timer _timer = new Timer { AutoReset = false };
        public event EventHandler<ElapsedEventArgs> Elapsed;
        public SynchronizingTimer() { _timer.Elapsed += (s, e) => Elapsed?.Invoke(this, e); }
        /// <summary>An interval of 0 elapses at once.</summary>
        public double Interval { get => _timer.Interval; set => _timer.Interval = Math.Max(1, value); }
        public bool AutoReset { get => _timer.AutoReset; set => _timer.AutoReset = value; }
        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();
    }
}

namespace FEI.Common.CrashHandling
{
    public static class UnhandledExceptionFactory
    {
        /// <summary>Writes the exception to a crash file in the temp folder.</summary>
        public static void SaveToFile(Exception e)
        {
            var path = Path.Combine(Path.GetTempPath(), "RAFA-crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".txt");
            File.WriteAllText(path, e.ToString());
        }
    }
}
