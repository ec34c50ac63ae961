/*
 * Exposes fields and properties marked with ValueInfo to generic editors through reflection.
 * GetAccessors walks an object's public members and wraps each marked one in a ValueAccessor
 * subclass chosen by its type. It recurses into any other marked member type, joining names with
 * dots. Accessors take extra behaviour from sibling members found by naming convention:
 * <Member>_Unit, _Format, _Limits, _isVisible, _isReadOnly, _isEnabled, _True, _False and _Items.
 * Each accessor's CreateEditor returns the dialog that fits its type.
 */
namespace QUANETIX.Objects;

using CML;
using QUANETIX.Dialogs;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;

public class ValueInfoAttribute : Attribute
{
    [Flags]
    public enum ValueInfoFlags
    {
        NOT_IN_VALUE_MONITOR = 1 << 0,  // не включать в список параметров на мониторы
        SECTION_SEPARATOR = 1 << 1,     // начинается новая секция
        ENUM_LIST = 1 << 2,             // является целым и определяется списком
        NO_GRAPH = 1 << 3,              // не выводится на вкладке графика
    }

    public string name = "";
    public string unit = "";
    public ValueInfoFlags valueFlags;
    public string? format;

    public ValueInfoAttribute(string name = "", string unit = "", ValueInfoFlags valueFlags = 0, string? format = null)
    {
        this.name = name;
        this.unit = unit;
        this.valueFlags = valueFlags;
        this.format = format;
    }

    public delegate bool FilterDelegate(ValueAccessor accessor);

    /// <summary>
    /// A field is looked up before a property, public members only, and a member without the
    /// attribute yields null. The attribute's name replaces the member name. Any type other than
    /// double, a flagged int, bool or NLTConfig becomes a ClassAccesor, including strings and
    /// unflagged ints.
    /// </summary>
    public static ValueAccessor? GetAccessor(object obj, string name, string baseName)
    {
        ValueAccessor? result = null;
        var type = obj.GetType();
        Type? tval = null;
        MemberInfo? member = null;

        var fi = type.GetField(name);
        if (fi != null)
        {
            member = fi;
            tval = fi.FieldType;
        }
        else
        {
            var pi = type.GetProperty(name);
            if (pi != null)
            {
                member = pi;
                tval = pi.PropertyType;
            }
        }

        if (member != null)
        {
            var attr = member.GetCustomAttribute<ValueInfoAttribute>();
            if (attr != null)
            {
                if (!string.IsNullOrWhiteSpace(attr.name))
                    name = attr.name;
                if (tval == typeof(double))
                {
                    result = new DoubleAccessor(attr, name, baseName, obj, member);
                }
                else if (tval == typeof(int) && attr.valueFlags.HasFlag(ValueInfoFlags.ENUM_LIST))
                {
                    result = new EnumAccessor(attr, name, baseName, obj, member);
                }
                else if (tval == typeof(bool))
                {
                    result = new BoolAccessor(attr, name, baseName, obj, member);
                }
                else if (tval == typeof(NLTConfig))
                {
                    result = new NolinAccessor(attr, name, baseName, obj, member);
                }
                else
                {
                    result = new ClassAccesor(attr, name, baseName, obj, member);
                }
            }
        }
        return result;
    }

    public static OrderedDictionary GetAccessors(object obj, FilterDelegate? filterDelegate = null)
    {
        OrderedDictionary result = [];
        GetAccessors(obj, result, "", filterDelegate);
        return result;
    }

    public static void GetAccessors(object obj, OrderedDictionary result, string baseName = "", 
        FilterDelegate? filterDelegate = null)
    {
        foreach (var member in obj.GetType().GetMembers())
        {
            ValueAccessor? accessor = null;
            accessor = GetAccessor(obj, member.Name, baseName);
            if (accessor is ClassAccesor scla)
            {
                // A rejected ClassAccesor drops its whole subtree. The nested prefix uses the
                // localized ReadableName, so a resource entry changes the keys of everything below
                // it. A null nested object throws from GetValue.
                if (filterDelegate == null || filterDelegate(accessor))
                {
                    GetAccessors(scla.GetValue(null), result, accessor.BaseNameWithDot + 
                        scla.ReadableName, filterDelegate);
                }
            }
            else if (accessor != null)
            {
                if (filterDelegate == null || filterDelegate(accessor))
                {
                    // Entries keep member discovery order. OrderedDictionary.Add throws
                    // ArgumentException when two accessors produce the same Name.
                    result.Add(accessor.Name, accessor);
                }
            }
        }
    }
}

public class ValueAccessor
{
    /// <summary>
    /// Lets the naming-convention lookups also find private and static helper members.
    /// </summary>
    public const BindingFlags bindingFlagsAll = BindingFlags.Static | BindingFlags.Instance | 
        BindingFlags.Public | BindingFlags.NonPublic;

    public ValueInfoAttribute attribute;
    public MemberInfo member;
    public object obj;
    public string fieldName;
    public string baseName;
    public string format;
    private string unitName;

    public string unit(object? obj = null)
    {
        return GetValue(obj ?? this.obj, unitName, attribute.unit);
    }

    public ValueAccessor(ValueInfoAttribute attribute, string fielName, string baseName, object obj, MemberInfo member)
    {
        this.member = member;
        this.obj = obj;
        fieldName = fielName;
        this.baseName = baseName;
        this.attribute = attribute;
        unitName = member.Name + "_Unit";
        // The format is read once, from the object given at construction; later calls with another
        // object keep it.
        format = GetValue(obj, member.Name + "_Format", attribute.format);
    }

    /// <summary>
    /// Returns defValue when obj is null, when the member is missing, or when it holds null. A
    /// member of another type throws InvalidCastException from the cast.
    /// </summary>
    public static T GetValue<T>(object obj, string name, T defValue)
    {
        if (obj == null) return defValue;
        var type = obj.GetType();
        var fi = type.GetField(name, bindingFlagsAll);
        if (fi != null)
        {
            T? result = (T?)fi.GetValue(obj);
            return result ?? defValue;
        }
        else
        {
            var pi = type.GetProperty(name, bindingFlagsAll);
            if (pi != null)
            {
                T? result = (T?)pi.GetValue(obj);
                return result ?? defValue;
            }
        }
        return defValue;
    }

    public static bool SetValue<T>(object obj, string name, T value)
    {
        var type = obj.GetType();
        var fi = type.GetField(name, bindingFlagsAll);
        if (fi != null)
        {
            fi.SetValue(obj, value);
            return true;
        }
        else
        {
            var pi = type.GetProperty(name, bindingFlagsAll);
            if (pi != null)
            {
                pi.SetValue(obj, value);
                return true;
            }
        }
        return false;
    }

    public virtual void SetValue(object? value, object? destObject = null)
    {
        if (destObject == null)
        {
            destObject = obj;
        }
        if (member is FieldInfo)
        {
            (member as FieldInfo)!.SetValue(destObject, value);
        }
        else if (member is PropertyInfo)
        {
            (member as PropertyInfo)!.SetValue(destObject, value);
        }
        else
        {
            throw new InvalidOperationException();
        }
    }

    public virtual object GetValue(object? obj = null)
    {
        object? result = null;
        if (obj == null) obj = this.obj;
        if (member is FieldInfo)
        {
            result = (member as FieldInfo)!.GetValue(obj);
        }
        else if (member is PropertyInfo)
        {
            result = (member as PropertyInfo)!.GetValue(obj);
        }
        // A null member value throws, so a string member left null fails here rather than
        // returning null.
        if (result == null)
        {
            throw new InvalidOperationException();
        }
        return result;
    }

    public virtual void SetString(string value, object? destObject = null)
    {
        SetValue(value, destObject);
    }

    public virtual string GetString(object? obj = null, bool withUnit = true)
    {
        if (!withUnit)
        {
            return GetValue(obj).ToString() ?? "";
        }
        // Value and unit are joined with no separator, so any spacing must be part of the unit
        // string.
        return $"{GetValue(obj).ToString()}{unit(obj)}";
    }

    public string BaseNameWithDot {
        get {
            if (!string.IsNullOrWhiteSpace(baseName)) return baseName + ".";
            return "";
        }
    }

    public string Name {
        get {
            return BaseNameWithDot + (string.IsNullOrWhiteSpace(attribute.name) ? fieldName : attribute.name);
        }
    }

    /// <summary>
    /// "~~~~~~" marks a missing resource. The lookup tries the full dotted Name, then the bare
    /// field name, and finally shows Name itself.
    /// </summary>
    public string ReadableName {
        get {
            string result = App.ResString(Name, "~~~~~~");
            if (result == "~~~~~~")
            {
                result = App.ResString(fieldName, "~~~~~~");
                if (result == "~~~~~~")
                {
                    result = Name;
                }
            }
            return result;
        }
    }
    public bool IsVisible(object? obj = null)
    {
        bool result = true;
        if (obj == null) obj = this.obj;
        if (obj != null)
        {
            result = GetValue(obj, (member?.Name ?? attribute.name) + "_isVisible", true);
        }
        return result;
    }

    public bool IsReadOnly(object? obj = null)
    {
        // Unlike IsVisible and IsEnabled, this answers true when no object is available at all;
        // with an object, the sidecar default is false.
        bool result = true;
        if (obj == null) obj = this.obj;
        if (obj != null)
        {
            result = GetValue(obj, (member?.Name ?? attribute.name) + "_isReadOnly", false);
        }
        return result;
    }

    public bool IsEnabled(object? obj = null)
    {
        bool result = true;
        if (obj == null) obj = this.obj;
        if (obj != null)
        {
            // Writes a log line on every call.
            AppLog.Write($"IsEnabled: '{obj.GetType().Name}' '{member?.Name}' '{attribute.name}'");
            result = GetValue(obj, (member?.Name ?? attribute.name) + "_isEnabled", true);
        }
        return result;
    }

    public virtual string MinimumAsString {
        get {
            return string.Empty;
        }
    }

    public virtual string MaximumAsString {
        get {
            return string.Empty;
        }
    }

    public virtual Window CreateEditor(object? obj = null)
    {
        return new Window();
    }
}

public class ClassAccesor : ValueAccessor
{
    public ClassAccesor(ValueInfoAttribute attribute, string fielName, string baseName, object obj, 
        MemberInfo member) : base(attribute, fielName, baseName, obj, member)
    {
    }

}

public class DoubleLimits
{
    /// <summary>
    /// The defaults mean unbounded and unscaled. MinimumAsString and MaximumAsString treat MinValue
    /// and MaxValue as no limit.
    /// </summary>
    public double min = double.MinValue, max = double.MaxValue, multiply = 1.0;
}

public class DoubleAccessor : ValueAccessor
{
    private static readonly DoubleLimits defLimits = new();
    private string limitsName;

    public DoubleLimits Limits(object? obj = null)
    {
        // Limits come from the given object, then from the accessor's own object, then the shared
        // default.
        DoubleLimits? result = GetValue(obj ?? this.obj, limitsName, (DoubleLimits?)null);
        result ??= GetValue(this.obj, limitsName, defLimits);
        return result ?? defLimits;
    }

    public DoubleAccessor(ValueInfoAttribute attribute, string fielName, string baseName, object obj, 
        MemberInfo member) : base(attribute, fielName, baseName, obj, member)
    {
        limitsName = member.Name + "_Limits";
    }

    /// <summary>
    /// Incoming values are in display units; they are stored multiplied and clamped in stored
    /// units. Example: with multiply 1000 and max 5000, 7.2 becomes 7200, is stored as 5000 and
    /// reads back as 5.0. Limits come from the accessor's own object, not from destObject.
    /// </summary>
    public override void SetValue(object? value, object? destObject = null)
    {
        if (value is double dvalue)
        {
            dvalue *= Limits(obj).multiply;
            dvalue = Math.Max(Math.Min(dvalue, Limits(obj).max), Limits(obj).min);
            base.SetValue(dvalue, destObject);
        }
        else
        {
            throw new InvalidOperationException();
        }
    }

    public override object GetValue(object? obj = null)
    {
        var val = base.GetValue(obj);
        if (val is double dvalue)
        {
            // Dividing by multiply turns the stored value back into display units.
            return dvalue / Limits(obj).multiply;
        }
        throw new InvalidOperationException();
    }

    public override void SetString(string value, object? destObject = null)
    {
        if (Utils.TryParse(value, out var dvalue))
        {
            SetValue(dvalue, destObject);
            return;
        }
        // Unparseable text throws rather than leaving the value unchanged.
        throw new InvalidOperationException();
    }

    public override string GetString(object? obj = null, bool withUnit = true)
    {
        if (obj == null) obj = this.obj;
        var val = GetValue(obj);
        if (val is double dvalue)
        {
            return withUnit ? $"{dvalue.ToString(format)}{unit(obj)}" : $"{dvalue.ToString(format)}";
        }
        throw new InvalidOperationException();
    }

    public override string MinimumAsString {
        get {
            if (Limits(obj).min == double.MinValue)
            {
                return string.Empty;
            }
            // The limit is converted to display units and formatted with the attribute's format,
            // not with the _Format sidecar.
            return (Limits(obj).min / Limits(obj).multiply).ToString(attribute.format);
        }
    }

    public override string MaximumAsString {
        get {
            if (Limits(obj).max == double.MaxValue)
            {
                return string.Empty;
            }
            return (Limits(obj).max / Limits(obj).multiply).ToString(attribute.format);
        }
    }

    public override Window CreateEditor(object? obj = null)
    {
        return new EditParameter(this, obj ?? this.obj);
    }
}

public class BoolAccessor : ValueAccessor
{
    /// <summary>
    /// Labels are resolved once at construction from the _True/_False sidecars, through the
    /// resources.
    /// </summary>
    public string True, False;

    public BoolAccessor(ValueInfoAttribute attribute, string fielName, string baseName, object obj, 
        MemberInfo member) : base(attribute, fielName, baseName, obj, member)
    {
        True = App.ResString(GetValue(obj, member.Name + "_True", "true"));
        False = App.ResString(GetValue(obj, member.Name + "_False", "false"));
    }

    public override string GetString(object? obj = null, bool withUnit = true)
    {
        // A non-bool value shows the False label, and a unit is never added.
        return (GetValue(obj) as bool?) == true ? True : False;
    }

    public override Window CreateEditor(object? obj = null)
    {
        return new EditBoolean(this, obj ?? this.obj);
    }
}

public class EnumAccessor : ValueAccessor
{
    public List<EnumAccessorItem> Items = [];

    public EnumAccessor(ValueInfoAttribute attribute, string fielName, string baseName, object obj, 
        MemberInfo member) : base(attribute, fielName, baseName, obj, member)
    {
        // Items are copied once at construction, so later changes to the _Items source are not
        // seen.
        var items = GetValue<IEnumerable<EnumAccessorItem>?>(obj, member.Name + "_Items", null);
        if (items != null)
        {
            foreach (var item in items)
            {
                Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Only top-level items are searched and groups are skipped. The first matching value wins, and
    /// an unknown value gives an empty string.
    /// </summary>
    public override string GetString(object? obj = null, bool withUnit = true)
    {
        string result = string.Empty;
        if (GetValue(obj) is int intval)
        {
            foreach (var item in Items)
            {
                if (item is EnumAccessorGroup) continue;
                if (item.Value == intval)
                {
                    result = item.Name;
                    break;
                }
            }
        }
        return result;
    }

    public override Window CreateEditor(object? obj = null)
    {
        return new EditEnum(this, obj ?? this.obj);
    }
}

public class EnumAccessorItem
{
    private string _name;
    /// <summary>
    /// Localized on every read, falling back to the raw name.
    /// </summary>
    public string Name { get { return App.ResString(_name, _name); } }
    public int Value;
    public EnumAccessorItem(int value, string name)
    {
        _name = name;
        Value = value;
    }
}

public class EnumAccessorGroup : EnumAccessorItem
{
    /// <summary>
    /// Group values, plain int constants so they pass to the constructor without a cast.
    /// </summary>
    public static class GroupType
    {
        public const int voltage_signal = 0;
        public const int current_signal = 1;
    }

    /// <summary>
    /// EnumAccessor.GetString does not search these child items.
    /// </summary>
    public List<EnumAccessorItem> Items = [];
    public EnumAccessorGroup(int value, string name) : base(value, name)
    {
    }
}

public class NolinAccessor : ValueAccessor
{
    public NolinAccessor(ValueInfoAttribute attribute, string fielName, string baseName, object obj, 
        MemberInfo member) : base(attribute, fielName, baseName, obj, member)
    {
    }

    public override Window CreateEditor(object? obj = null)
    {
        return new EditNolin(this, obj ?? this.obj);
    }
}
