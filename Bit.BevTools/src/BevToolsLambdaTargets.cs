using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace Bit.BevTools;

/// <summary>
/// Maps compiler-generated component lambdas back to the methods they call.
/// </summary>
internal static class BevToolsLambdaTargets
{
    private static readonly ConcurrentDictionary<MethodInfo, MethodInfo?> Targets = new();

    private static readonly ConcurrentDictionary<(string TypeName, string MethodName), string> Titles = new();

    // Bounds both caches; the decoded-IL reflection itself lives behind a
    // try below. Entries for non-generated methods are cheap prefix checks
    // and never enter the cache.
    private const int MaxCached = 2000;

    internal static int CachedCount => Targets.Count + Titles.Count;

    /// <summary>
    /// Drops every cached lookup; the given types may have changed.
    /// </summary>
    internal static void ClearCache(Type[]? updatedTypes)
    {
        // Both caches are emptied whatever types are passed, since a reload can change any
        // lambda's body or its name.
        Targets.Clear();
        Titles.Clear();
    }

    /// <summary>
    /// The single method a compiler-generated lambda ultimately calls, or
    /// null when it has no unambiguous user-code target.
    /// </summary>
    public static MethodInfo? CalledMethod(MethodInfo lambda)
    {
        // Only compiler-generated names start with '<'; any other method is not a lambda and gets
        // no target.
        if (!lambda.Name.StartsWith('<'))
        {
            return null;
        }

        if (Targets.TryGetValue(lambda, out var cached))
        {
            return cached;
        }

        MethodInfo? called = null;
        try
        {
            called = Find(lambda);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Unreadable IL: no target rather than a wrong one.
        }

        // Once the cache is full, new results are still computed and returned but are no longer
        // stored; checking the count before writing can go slightly past the limit when callers
        // race.
        if (Targets.Count < MaxCached)
        {
            // A null result is cached as well, so a lambda with no target is not decoded again.
            Targets[lambda] = called;
        }

        return called;
    }

    /// <summary>
    /// Handler description: when the lambda's single user-method call can be
    /// recovered, show "Component.Method (lambda)". Anything unprovable stays
    /// the raw compiler name behind the "lambda in " prefix.
    /// </summary>
    public static string? DescribeEventHandler(string componentTypeName, string methodName)
    {
        if (!methodName.StartsWith('<'))
        {
            return null;
        }

        if (Titles.TryGetValue((componentTypeName, methodName), out var cached))
        {
            return cached;
        }

        var gt = methodName.IndexOf('>');
        // The user method name is the text between the leading '<' and the first '>';
        // "<OnClick>b__0" gives "OnClick", and "<>b__1" gives "?".
        var userName = gt > 1 ? methodName.Substring(1, gt - 1) : "?";
        var title = "lambda in " + BevToolsActivityObserver.Shorten(componentTypeName) + "." + userName;
        try
        {
            var type = FindType(componentTypeName);
            if (type is not null)
            {
                var component = BevToolsTypeNames.Short(type);
                var lambda = FindLambda(type, methodName);
                var called = lambda is not null ? CalledMethod(lambda) : null;
                if (called is not null)
                {
                    // Provably this lambda's single user-method target.
                    title = component + "." + called.Name + " (lambda)";
                }
                else if (lambda is null && userName.StartsWith("CreateBinderCore", StringComparison.Ordinal))
                {
                    // Binder delegates that could not be found on the component.
                    title = component + " (@bind)";
                }
                else
                {
                    title = "lambda in " + component + "." + userName;
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        if (Titles.Count < MaxCached)
        {
            Titles[(componentTypeName, methodName)] = title;
        }

        return title;
    }

    private static Type? FindType(string fullName)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Dynamic assemblies are skipped.
            if (assembly.IsDynamic)
            {
                continue;
            }

            var found = assembly.GetType(fullName, false);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private static MethodInfo? FindLambda(Type component, string name)
    {
        MethodInfo? found = null;
        var pending = new Stack<Type>();
        // Base types are pushed first and popped last, so the component's own methods are searched
        // before inherited ones.
        for (var type = component; type is not null && type != typeof(object); type = type.BaseType)
        {
            pending.Push(type);
        }

        while (pending.TryPop(out var type))
        {
            foreach (var method in type.GetMethods(
                         BindingFlags.Instance | BindingFlags.Static
                         | BindingFlags.Public | BindingFlags.NonPublic
                         | BindingFlags.DeclaredOnly))
            {
                if (method.Name != name)
                {
                    continue;
                }

                // A second method with the same name makes the match ambiguous, and no lambda is
                // reported rather than a guessed one.
                if (found is not null)
                {
                    return null;
                }

                found = method;
            }

            // Capturing lambdas are emitted in closure classes nested under
            // the declaring type; search those too.
            foreach (var nested in type.GetNestedTypes(BindingFlags.NonPublic))
            {
                // Only compiler-generated nested types are searched; user-declared nested classes
                // are skipped.
                if (nested.IsDefined(typeof(CompilerGeneratedAttribute), false))
                {
                    pending.Push(nested);
                }
            }
        }

        return found;
    }

    private static MethodInfo? Find(MethodInfo lambda)
    {
        // Delegates live in a closure class or on the component itself; the
        // enclosing component is the nearest non-compiler-generated
        // declaring type.
        var component = lambda.DeclaringType;
        // The walk stops at a top-level type even when it is compiler-generated, so nested closure
        // classes lead back to their component.
        while (component is not null && component.IsDefined(typeof(CompilerGeneratedAttribute), false) && component.DeclaringType is not null)
        {
            component = component.DeclaringType;
        }

        if (component is null)
        {
            return null;
        }

        // Async lambdas live in a state machine's MoveNext; the call they
        // make (even the one after an await) is right there in the IL.
        var body = lambda.GetCustomAttribute<AsyncStateMachineAttribute>()?.StateMachineType
                       .GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? (MethodBase)lambda;

        // A set, so the same method called twice still counts as one target.
        var calls = new HashSet<MethodBase>();
        foreach (var call in Calls(body))
        {
            // Property accessors and operators are special-name methods and are never counted as
            // the handler's target.
            if (call.IsSpecialName)
            {
                continue;
            }

            var owner = call.DeclaringType;
            // Calls into System.*, Microsoft.* and the core libraries are plumbing around the user
            // call and do not count toward the single target.
            if (owner is null || IsFramework(owner.Assembly))
            {
                continue;
            }

            calls.Add(call);
            if (calls.Count > 1)
            {
                // Two user calls: no single target to report.
                return null;
            }
        }

        // The target must be a real, non-generated method declared on the component or one of its
        // base types; anything else yields no target.
        if (calls.SingleOrDefault() is not MethodInfo target
            || target.Name.StartsWith('<')
            || target.DeclaringType is not { } onType
            || onType.IsDefined(typeof(CompilerGeneratedAttribute), false)
            || !onType.IsAssignableFrom(component))
        {
            return null;
        }

        return target;
    }

    private static bool IsFramework(Assembly assembly)
    {
        var name = assembly.GetName().Name ?? "";
        return name == "mscorlib"
               || name == "netstandard"
               || name == "System"
               || name.StartsWith("System.", StringComparison.Ordinal)
               || name.StartsWith("Microsoft.", StringComparison.Ordinal);
    }

    private static readonly Lazy<(OpCode[] Single, OpCode[] Extended)?> OpCodeTable = new(BuildOpCodeTable);

    private static (OpCode[] Single, OpCode[] Extended)? BuildOpCodeTable()
    {
        var single = new OpCode[1 << 8];
        var extended = new OpCode[1 << 8];
        foreach (var field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            if (field.GetValue(null) is not OpCode code)
            {
                continue;
            }

            var value = (ushort)code.Value;
            if (code.Size == 1)
            {
                single[value] = code;
            }
            else
            {
                // Two-byte opcodes all share the 0xfe prefix, so only their low byte is needed as
                // the index into the extended table.
                extended[value & 0xff] = code;
            }
        }

        return (single, extended);
    }

    private static IEnumerable<MethodBase> Calls(MethodBase body)
    {
        var il = body.GetMethodBody()?.GetILAsByteArray();
        if (il is null || OpCodeTable.Value is not var (single, extended))
        {
            yield break;
        }

        // Both stay null for non-generic code, which is what ResolveMethod expects there.
        var typeArgs = body.DeclaringType is { IsGenericType: true } declaring ? declaring.GetGenericArguments() : null;
        var methodArgs = body.IsGenericMethod ? body.GetGenericArguments() : null;

        var position = 0;
        while (position < il.Length)
        {
            OpCode code;
            // A 0xfe lead byte marks a two-byte opcode whose second byte indexes the extended
            // table; a trailing 0xfe with nothing after it ends the scan.
            var value = il[position++];
            if (value == 0xfe)
            {
                if (position >= il.Length)
                {
                    yield break;
                }

                code = extended[il[position++]];
            }
            else
            {
                code = single[value];
            }

            // Every operand must be skipped exactly, or the next byte read is taken for an opcode
            // and the rest of the scan goes astray. A switch with 3 targets skips 4 + 4 * 3 = 16
            // bytes.
            var operandSize = code.OperandType switch
            {
                OperandType.InlineNone => 0,
                OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
                OperandType.InlineVar => 2,
                OperandType.InlineI8 or OperandType.InlineR => 8,
                OperandType.InlineSwitch => position + 4 <= il.Length ? 4 + 4 * BitConverter.ToInt32(il, position) : il.Length,
                _ => 4,
            };

            if (code.OperandType == OperandType.InlineMethod && position + 4 <= il.Length
                && (code == OpCodes.Call || code == OpCodes.Callvirt))
            {
                MethodBase? method = null;
                try
                {
                    // Passing the declaring type's and method's generic arguments lets tokens that
                    // refer to generic parameters resolve to concrete methods.
                    method = body.Module.ResolveMethod(BitConverter.ToInt32(il, position), typeArgs, methodArgs);
                }
                catch (Exception ex) when (ex is ArgumentException or BadImageFormatException or TypeLoadException or MissingMethodException)
                {
                    // References a metadata token the module can't resolve:
                    // not a call we can recover.
                }

                if (method is not null)
                {
                    yield return method;
                }
            }

            // Operand bytes are skipped only after a possible call token is read at the current
            // position.
            position += operandSize;
        }
    }
}
