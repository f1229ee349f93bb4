/*
 * Resolves game types and members by name through reflection and turns them into compiled
 * delegates, so callers can read, write and invoke members of types known only at run time. Each
 * lookup returns null instead of throwing when a type or member is missing, and each delegate
 * builder passes that null through. A chain such as Call(Method(Marrow(...))) therefore yields
 * null as soon as any step fails. The built delegates take their target as object and convert it
 * to the declaring type, so a target of the wrong type fails with a cast exception when the
 * delegate runs. Items and Alive use these builders to walk collections and to screen out
 * destroyed Unity objects.
 */
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace RalvoRo.Core;

internal static class GameApi
{
    /// <summary>
    /// Public and non-public members are both searched, so hidden game members resolve too.
    /// </summary>
    const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Scans the loaded assemblies in order and returns the first type with the full name; GetType
    /// with false returns null instead of throwing, so a name no assembly defines gives null.
    /// </summary>
    internal static Type? Find(string name) => AppDomain.CurrentDomain.GetAssemblies()
        .Select(assembly => assembly.GetType(name, false))
        .FirstOrDefault(type => type is not null);
    /// <summary>
    /// Prefixes the IL2CPP Marrow namespace, so Marrow("RigManager") looks up
    /// Il2CppSLZ.Marrow.RigManager.
    /// </summary>
    internal static Type? Marrow(string name) => Find($"Il2CppSLZ.Marrow.{name}");
    /// <summary>
    /// The parameter types must match exactly, so the overload is chosen by its argument list; a
    /// null type gives null.
    /// </summary>
    internal static MethodInfo? Method(Type? type, string name, params Type[] args) =>
        type?.GetMethod(name, Instance | Static, null, args, null);
    internal static MethodInfo? Unique(Type? type, string name)
    {
        // Takes at most two matches: exactly one is returned, while zero or two give null, so an
        // overloaded name is refused rather than guessed.
        var methods = type?.GetMethods(Instance | Static).Where(method => method.Name == name).Take(2).ToArray();
        return methods?.Length == 1 ? methods[0] : null;
    }

    internal static PropertyInfo? Property(Type? type, string name) =>
        type?.GetProperty(name, Instance | Static);

    /// <summary>Compiles a reader for a property or field, or null when its type does not fit.</summary>
    internal static Func<object, TValue>? Read<TValue>(Type? type, string name)
    {
        var property = Property(type, name);
        // A property wins over a field of the same name; the field is only looked up when no
        // property exists.
        var field = property is null ? type?.GetField(name, Instance | Static) : null;
        var instance = Expression.Parameter(typeof(object));
        // A property with no getter at all, even a non-public one, yields no reader. Static
        // members get a null target, so the instance argument is ignored.
        Expression? read = property?.GetGetMethod(true) is { } getter
            ? Expression.Call(getter.IsStatic ? null : Expression.Convert(instance, getter.DeclaringType!), getter)
            : field is not null
                ? Expression.Field(field.IsStatic ? null : Expression.Convert(instance, field.DeclaringType!), field)
                : null;

        // The member's type must be assignable to TValue: Read<object> accepts any member, while
        // Read<bool> refuses an int. The final Convert boxes value types when TValue is object.
        return read is not null && typeof(TValue).IsAssignableFrom(read.Type)
            ? Expression.Lambda<Func<object, TValue>>(Expression.Convert(read, typeof(TValue)), instance).Compile()
            : null;
    }

    /// <summary>Compiles a writer for an instance property or field, or null when its type does not fit.</summary>
    internal static Action<object, TValue>? Write<TValue>(Type? type, string name)
    {
        var property = Property(type, name);
        var instance = Expression.Parameter(typeof(object));
        var value = Expression.Parameter(typeof(TValue));
        var setter = property?.GetSetMethod(true);

        // Only an instance setter is used, and TValue must fit the property type: Write<float> on
        // a float property qualifies, while Write<object> does not.
        if (setter is not null && !setter.IsStatic && property!.PropertyType.IsAssignableFrom(typeof(TValue)))
        {
            return Expression.Lambda<Action<object, TValue>>(
                Expression.Call(Expression.Convert(instance, setter.DeclaringType!), setter, Expression.Convert(value, property.PropertyType)),
                instance, value).Compile();
        }

        // Falls back to an instance field of the same name, even when a property existed but did
        // not fit; readonly fields are refused.
        var field = type?.GetField(name, Instance);
        if (field is null || field.IsInitOnly || !field.FieldType.IsAssignableFrom(typeof(TValue))) return null;

        var target = Expression.Field(Expression.Convert(instance, field.DeclaringType!), field);
        // The trailing Empty gives the block a void result, matching the Action delegate.
        return Expression.Lambda<Action<object, TValue>>(
            Expression.Block(
                Expression.Assign(target, Expression.Convert(value, field.FieldType)),
                Expression.Empty()),
            instance, value).Compile();
    }

    /// <summary>
    /// Uses the same property-before-field order as Read.
    /// </summary>
    internal static Type? MemberType(Type? type, string name) =>
        Property(type, name)?.PropertyType ?? type?.GetField(name, Instance | Static)?.FieldType;

    /// <summary>
    /// Takes the value as object and converts it to the setter's parameter type inside the
    /// delegate, so a wrongly typed value fails only when the delegate runs. Fields are not
    /// handled, and a static or missing setter gives null.
    /// </summary>
    internal static Action<object, object?>? WriteBoxed(Type? type, string name)
    {
        var setter = Property(type, name)?.GetSetMethod(true);
        if (setter is null || setter.IsStatic) return null;
        var instance = Expression.Parameter(typeof(object));
        var value = Expression.Parameter(typeof(object));
        return Expression.Lambda<Action<object, object?>>(
            Expression.Call(Expression.Convert(instance, setter.DeclaringType!), setter,
                Expression.Convert(value, setter.GetParameters()[0].ParameterType)),
            instance, value).Compile();
    }

    /// <summary>Compiles a call to a parameterless method.</summary>
    internal static Func<object, TValue>? Call<TValue>(MethodInfo? method)
    {
        // Refuses methods that take parameters or whose return type does not fit TValue.
        if (method is null || method.GetParameters().Length != 0 || !typeof(TValue).IsAssignableFrom(method.ReturnType)) return null;
        var instance = Expression.Parameter(typeof(object));
        var call = Expression.Call(
            method.IsStatic ? null : Expression.Convert(instance, method.DeclaringType!), method);
        return Expression.Lambda<Func<object, TValue>>(Expression.Convert(call, typeof(TValue)), instance).Compile();
    }

    internal static Action<object>? Action(MethodInfo? method)
    {
        // Only parameterless instance methods qualify. The block discards any return value, so a
        // method such as a bool-returning MoveNext can still be wrapped as an Action.
        if (method is null || method.IsStatic || method.GetParameters().Length != 0) return null;
        var instance = Expression.Parameter(typeof(object));
        return Expression.Lambda<Action<object>>(
            Expression.Block(
                Expression.Call(Expression.Convert(instance, method.DeclaringType!), method),
                Expression.Empty()),
            instance).Compile();
    }

    /// <summary>Returns the component created by an IL2CPP constructor wrapper.</summary>
    internal static Func<GameObject, object?>? ComponentLookup(Type? type, bool parents = false)
    {
        if (type is null || !typeof(Component).IsAssignableFrom(type)) return null;
        // Resolves the native IL2CPP type once, up front.
        var native = Il2CppType.From(type);
        // Needs the wrapper constructor that takes a native pointer, so a found component can be
        // wrapped as this exact managed type.
        var constructor = type.GetConstructor(new[] { typeof(IntPtr) });
        if (constructor is null) return null;
        var pointer = Expression.Parameter(typeof(IntPtr));
        // Compiled once, outside the returned closure, so each lookup only searches for the
        // component and runs the constructor.
        var wrap = Expression.Lambda<Func<IntPtr, object>>(
            Expression.Convert(Expression.New(constructor, pointer), typeof(object)), pointer).Compile();
        return target =>
        {
            // Searches the object and its children, or the object and its parents when parents is
            // true; false excludes inactive objects.
            var component = parents ? target.GetComponentInParent(native, false) : target.GetComponentInChildren(native, false);
            // Unity's overloaded == treats destroyed components as null as well.
            return component == null ? null : wrap(component.Pointer);
        };
    }

    /// <summary>Yields non-null values from a normal enumerable or any object with a GetEnumerator method.</summary>
    internal static IEnumerable<object> Items(object? collection)
    {
        // Managed collections are enumerated directly, skipping null items.
        if (collection is System.Collections.IEnumerable enumerable)
        {
            foreach (var item in enumerable) if (item is not null) yield return item;
            yield break;
        }
        // Otherwise the enumerator pattern is found by name, which covers objects that expose
        // GetEnumerator without the managed interface. Nothing here runs until the caller starts
        // enumerating.
        var getter = Method(collection?.GetType(), "GetEnumerator", Type.EmptyTypes);
        var enumerator = collection is null ? null : getter?.Invoke(collection, null);
        if (enumerator is null) yield break;
        // Current is read as object, so any item type qualifies.
        var current = Read<object>(enumerator.GetType(), "Current");
        var move = Call<bool>(Method(enumerator.GetType(), "MoveNext", Type.EmptyTypes));
        var dispose = Action(Method(enumerator.GetType(), "Dispose", Type.EmptyTypes));
        // Without Current or MoveNext nothing can be enumerated, but the enumerator is still
        // disposed.
        if (current is null || move is null) { dispose?.Invoke(enumerator); yield break; }
        // The finally block also runs when a foreach stops early, because disposing the iterator
        // runs it.
        try
        {
            while (move(enumerator)) if (current(enumerator) is { } item) yield return item;
        }
        finally { dispose?.Invoke(enumerator); }
    }

    /// <summary>True for managed objects and non-destroyed Unity objects.</summary>
    internal static bool Alive(object? value) => value is not null && (value is not UnityEngine.Object unity || unity != null);
}
