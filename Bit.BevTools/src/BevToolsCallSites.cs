using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;

namespace Bit.BevTools;

/// <summary>
/// The razor code that sent each event, read off the <b>stack the event runs on</b>. A stack of
/// managed frames is ordered from the frame that is running to <c>Main</c>, moving toward the caller
/// as you move down it. So the first frame owned by a component is the component that sent the event.
///
/// Compiler-generated code (lambdas, async state machines, local functions) is judged by its
/// <b>owner</b>: the outermost declaring type that is not itself compiler-generated. Frames whose
/// owner lives in a framework assembly (the runtime, <c>System.*</c>, <c>Microsoft.*</c>, or this
/// tool's own assemblies) are passed through.
///
/// <c>Task.RunContinuations</c>/<c>FinishContinuations</c> stop the walk: they are the
/// <i>completer's</i> own frame, so a Task's continuations run on the completer's stack and every
/// frame below answers for the completer, not the sender.
/// </summary>
internal static class BevToolsCallSites
{
    internal const int MaxFrames = 256;

    internal const string NoComponent = "no component on the stack (a service, a timer, or code that went asynchronous before sending)";
    internal const string AfterCompletion = "no component on the stack: it was sent from a continuation that another task's completion ran, so the code below it is whoever completed that task, not the sender";
    internal const string TooDeep = "no component within the 256 innermost frames of the stack";
    internal const string Unavailable = "the stack could not be read here (a trimmed or AOT build without stack metadata)";

    private static readonly ConditionalWeakTable<Type, TypeFacts> Facts = new();

    /// <summary>
    /// <paramref name="skipFrames"/> counts inside this method itself: the caller's own frames are
    /// never what an event ran inside, so they are position, not content. Framework frames are passed
    /// through; the first frame whose owner is a component is the answer, and the user frame nearest
    /// above it is reported as the way the event got there.
    /// </summary>
    public static CallSite Find(int skipFrames)
    {
        try
        {
            // The +1 drops this method's own frame, so skipFrames counts from the caller; file
            // info is not needed because only methods are named.
            var trace = new StackTrace(skipFrames + 1, fNeedFileInfo: false);
            // Frames past 256 are never inspected; FrameCount is still compared later to tell a
            // deep stack from one with no component.
            var frames = Math.Min(trace.FrameCount, MaxFrames);
            (MethodBase Method, Type Owner)? entered = null;
            for (var i = 0; i < frames; i++)
            {
                var method = trace.GetFrame(i)?.GetMethod();
                // Frames with no method or no declaring type (dynamic methods, stripped metadata)
                // carry no owner and are passed over.
                if (method?.DeclaringType is not { } declaring)
                {
                    continue;
                }

                // A Task continuation runs on the completer's stack, so below this frame the walk
                // would blame whoever completed the task (see AfterCompletion).
                if (declaring == typeof(Task) && method.Name is "RunContinuations" or "FinishContinuations")
                {
                    return new CallSite(null, null, AfterCompletion);
                }

                // Facts are computed once per declaring type; the weak table lets collectible
                // types unload without being kept alive here.
                var facts = Facts.GetValue(declaring, Read);
                // The Owner test also guards a null entry, so a frame is never treated as user
                // code without an owner.
                if (facts is null || facts.Skip || facts.Owner is not { } owner)
                {
                    continue;
                }

                if (facts.IsComponent)
                {
                    // The component frame wins even if its owner matches an earlier frame; Via is
                    // only the last non-component user frame seen before it.
                    return new CallSite(
                        Name(owner, method),
                        entered is { } g ? Name(g.Owner, g.Method) : null);
                }

                // User code that is not a component: remembered as the nearest frame above the
                // component the walk may still reach.
                entered = (method, owner);
            }

            // A stack with exactly 256 frames and no component reports NoComponent, since nothing
            // was left unread.
            return new CallSite(null, null, trace.FrameCount > MaxFrames ? TooDeep : NoComponent);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Stack metadata can be stripped (trimming, AOT, a partially trusted host). The event is
            // still recorded; there is simply no site to attribute it to, and that is said, not guessed.
            return new CallSite(null, null, Unavailable);
        }
    }

    private static TypeFacts Read(Type declaring)
    {
        var owner = declaring;
        // Nested generated types (a lambda's closure inside a state machine) are climbed until a
        // type the user declared; a generated type with no declaring type stays as its own owner.
        while (owner.IsDefined(typeof(CompilerGeneratedAttribute), inherit: false) && owner.DeclaringType is not null)
        {
            owner = owner.DeclaringType!;
        }

        var framework = IsFramework(owner.Assembly);
        // Framework owners are never components, so a Microsoft.* base like ComponentBase cannot
        // end the walk.
        return new(owner, Skip: framework, IsComponent: !framework && typeof(IComponent).IsAssignableFrom(owner));
    }

    private static string Name(Type owner, MethodBase method) => $"{BevToolsTypeNames.Short(owner)}.{MethodName(method)}";

    private static string MethodName(MethodBase method)
    {
        var name = method.Name;
        // An async method's frame is the state machine's MoveNext; its type name "<Save>d__3"
        // holds the real name, giving "Save". The end > 1 test rejects "<>" with nothing inside.
        if (name is "MoveNext" && method.DeclaringType?.Name is { } typeName && typeName.StartsWith('<')
            && typeName.LastIndexOf('>') is var end and > 1)
        {
            name = typeName[1..end];
        }

        if (!name.StartsWith('<'))
        {
            return name;
        }

        // Named local functions compile to names like <MethodName>g__LocalName|N_M; prefer the
        // local-function name, which is what the user wrote.
        var local = name.IndexOf(">g__", StringComparison.Ordinal);
        // For "<Run>g__Load|0_1", local is 5 and the name is taken from index 9 up to the bar,
        // giving "Load".
        if (local > 0 && name.IndexOf('|', local) is > 0 and var bar)
        {
            return name[(local + 4)..bar];
        }

        // For "<OnClick>b__0" the result is "OnClick (lambda)"; names with no text inside the
        // brackets are returned unchanged.
        return name.IndexOf('>') is > 1 and var close
            ? name[1..close] + " (lambda)"
            : name;
    }

    private static bool IsFramework(Assembly assembly)
    {
        if (assembly == typeof(BevToolsCallSites).Assembly)
        {
            return true;
        }

        // A null assembly name becomes empty, which matches no framework name and so counts as
        // user code.
        var name = assembly.GetName().Name ?? "";
        return name is "mscorlib" or "netstandard" or "System" or "Bit.BevTools.Loader" or "Bit.BevTools.Server"
            || name.StartsWith("System.", StringComparison.Ordinal)
            || name.StartsWith("Microsoft.", StringComparison.Ordinal);
    }

    private sealed record TypeFacts(Type? Owner, bool Skip, bool IsComponent);

    /// <param name="Component">The component that owns the first component frame on the stack, with
    /// the method that frame ran.</param>
    /// <param name="Via">The nearest non-component user frame above that component frame, when there is
    /// one, else null.</param>
    /// <param name="Missing">Why there is no component on the stack, and is then the whole answer: no
    /// component frame was found, the walk reached a task completer's frame
    /// (<see cref="AfterCompletion"/>), the stack was deeper than <see cref="MaxFrames"/>, or it could
    /// not be read.</param>
    internal readonly record struct CallSite(string? Component, string? Via, string? Missing = null);
}
