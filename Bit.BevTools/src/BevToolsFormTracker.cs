using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Bit.BevTools;

/// <summary>
/// Tracks every <see cref="EditContext"/> the running app owns:
/// <list type="bullet">
/// <item>reads its <c>OnValidationRequested</c> and <c>OnValidationStateChanged</c> invocation lists to learn which validators and message displays are attached;</item>
/// <item>subscribes to <c>OnValidationRequested</c> and <c>OnFieldChanged</c> to record how validations turn out and which fields change.</item>
/// </list>
/// The subscriptions are removed when the form goes away.
/// </summary>
internal sealed class BevToolsFormTracker
{
    private static readonly FieldInfo? EditFormContextField = typeof(EditForm)
        .GetField("_editContext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static readonly FieldInfo? FieldStatesField = typeof(EditContext)
        .GetField("_fieldStates", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static readonly FieldInfo? ValidationRequestedField = typeof(EditContext)
        .GetField("OnValidationRequested", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static readonly FieldInfo? ValidationStateChangedField = typeof(EditContext)
        .GetField("OnValidationStateChanged", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static readonly ConcurrentDictionary<Type, PropertyInfo?> InputContextProperties = new();

    private static readonly ConcurrentDictionary<Type, string[]> ValidatedMembers = new();

    private BevToolsSession _session;

    private const int MaxForms = 200;

    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private readonly object _lock = new();
    private readonly List<Form> _forms = new();
    private int _nextId;

    public BevToolsFormTracker(BevToolsSession session)
    {
        _session = session;
    }

    /// <summary>True when forms beyond the first <see cref="MaxForms" /> could not be tracked.</summary>
    public bool Truncated { get; private set; }

    /// <summary>False on a runtime whose private form fields can no longer be read; the forms tab then stays empty rather than failing.</summary>
    public static bool IsAvailable => EditFormContextField is not null && FieldStatesField is not null && ValidationRequestedField is not null;

    /// <summary>Walks the live components for EditForms and input components whose edit context is not tracked yet.</summary>
    public void Discover()
    {
        if (!_session.IsEnabled)
        {
            return;
        }

        foreach (var record in _session.Components.All)
        {
            if (record.IsDisposed || record.IsBevTools || record.Component is not { } component)
            {
                continue;
            }

            EditContext? context = ContextOf(component);
            if (context is null)
            {
                continue;
            }

            lock (_lock)
            {
                if (_forms.Exists(f => ReferenceEquals(f.Context, context)))
                {
                    continue;
                }
            }

            Watch(context, record);
        }

        Prune();
    }

    /// <summary>Snapshot of the tracked forms that are still alive.</summary>
    public BevToolsFormInfo[] Forms()
    {
        Prune();

        List<Form> snapshot;
        lock (_lock)
        {
            snapshot = _forms.ToList();
        }

        List<BevToolsFormInfo> result = new();
        foreach (Form form in snapshot)
        {
            if (form.IsGone)
            {
                continue;
            }

            EditContext? context = form.Context;
            if (context is not null)
            {
                result.Add(Describe(form, context));
            }
        }

        return result.ToArray();
    }

    private void Prune()
    {
        List<Form> gone;
        lock (_lock)
        {
            gone = _forms.Where(f => f.IsGone).ToList();
            _forms.RemoveAll(f => f.IsGone);
        }

        foreach (Form form in gone)
        {
            Unsubscribe(form);
        }
    }

    private static void Unsubscribe(Form form)
    {
        EditContext? context = form.Context;
        if (context is null)
        {
            return;
        }

        try
        {
            context.OnValidationRequested -= form.OnValidationRequested;
            context.OnFieldChanged -= form.OnFieldChanged;
        }
        catch
        {
            // Unsubscribing is cleanup; a context whose events cannot be removed is already unreachable.
        }
    }

    private static EditContext? ContextOf(IComponent component)
    {
        try
        {
            if (component is EditForm editForm)
            {
                return editForm.EditContext ?? EditFormContextField?.GetValue(editForm) as EditContext;
            }

            // Input components expose their context through InputBase<TValue>. Cached per component type.
            PropertyInfo? property = InputContextProperties.GetOrAdd(component.GetType(), type =>
            {
                for (Type? candidate = type; candidate is not null && candidate != typeof(ComponentBase); candidate = candidate.BaseType)
                {
                    if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(InputBase<>))
                    {
                        return candidate.GetProperty("EditContext", Members);
                    }
                }

                return null;
            });

            return property?.GetValue(component) as EditContext;
        }
        catch
        {
            return null;
        }
    }

    private static BevToolsComponentRecord? NearestApplicationComponent(BevToolsComponentRecord record)
    {
        for (BevToolsComponentRecord? parent = record.Parent; parent is not null; parent = parent.Parent)
        {
            if (!parent.IsHidden && !parent.IsBevTools)
            {
                return parent;
            }
        }

        return null;
    }

    private static BevToolsComponentRecord? NearestForm(BevToolsComponentRecord record)
    {
        for (BevToolsComponentRecord? parent = record.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent.Component is EditForm)
            {
                return NearestApplicationComponent(parent) ?? parent;
            }
        }

        return null;
    }

    internal static EditContext? ContextOfForm(EditForm form) => ContextOf(form);

    /// <summary>Starts tracking the edit context of an <see cref="EditForm"/>.</summary>
    public void Watch(EditForm editForm, BevToolsComponentRecord record)
    {
        if (!_session.IsEnabled)
        {
            return;
        }

        EditContext? context = ContextOf(editForm);
        if (context is not null)
        {
            Watch(context, record);
        }
    }

    private void Watch(EditContext context, BevToolsComponentRecord holder)
    {
        Form form;
        List<Form> gone;
        lock (_lock)
        {
            if (_forms.Exists(f => ReferenceEquals(f.Context, context)))
            {
                return;
            }

            gone = _forms.Where(f => ReferenceEquals(f.Holder, holder) || f.IsGone).ToList();
            _forms.RemoveAll(f => ReferenceEquals(f.Holder, holder) || f.IsGone);
            if (_forms.Count >= MaxForms)
            {
                Truncated = true;
                return;
            }

            form = new Form(++_nextId, context, holder);
            _forms.Add(form);
        }

        foreach (Form replaced in gone)
        {
            Unsubscribe(replaced);
        }

        form.OnValidationRequested = (sender, args) =>
        {
            long? trigger = _session.CurrentTriggerEventId;
            if (sender is EditContext validationContext && IsLastHandler(validationContext, form.OnValidationRequested))
            {
                OnValidated(form, trigger);
            }
            else
            {
                if (sender is EditContext moveTarget)
                {
                    // Handlers run in subscription order; moving this one to the end lets it run after the app's validators.
                    MoveToEnd(moveTarget, form.OnValidationRequested);
                }

                _ = ReadOutcomeAsync(form, trigger);
            }
        };
        form.OnFieldChanged = (sender, _) =>
        {
            if (sender is not EditContext changedContext)
            {
                return;
            }

            lock (form.Changes)
            {
                string name = FieldName(changedContext.Model, _.FieldIdentifier);
                form.Changes[name] = form.Changes.GetValueOrDefault(name) + 1;
            }
        };
        try
        {
            context.OnValidationRequested += form.OnValidationRequested;
            context.OnFieldChanged += form.OnFieldChanged;
        }
        catch
        {
            // A context that cannot be subscribed to is still described from its delegate lists and its fields.
        }
    }

    /// <summary>True when <paramref name="own"/> is the last handler subscribed to the context's OnValidationRequested list.</summary>
    private static bool IsLastHandler(EditContext context, Delegate? own)
    {
        try
        {
            if (own is not null && ValidationRequestedField?.GetValue(context) is Delegate list)
            {
                Delegate[] invocation = list.GetInvocationList();
                return invocation[invocation.Length - 1].Equals(own);
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    private static void MoveToEnd(EditContext context, EventHandler<ValidationRequestedEventArgs> own)
    {
        try
        {
            context.OnValidationRequested -= own;
            context.OnValidationRequested += own;
        }
        catch
        {
        }
    }

    /// <summary>Yields once so the remaining OnValidationRequested handlers have run before the outcome is read.</summary>
    private async Task ReadOutcomeAsync(Form form, long? trigger)
    {
        await Task.Yield();
        OnValidated(form, trigger);
    }

    private void OnValidated(Form form, long? trigger)
    {
        try
        {
            EditContext? context = form.Context;
            if (context is null)
            {
                return;
            }

            int messages = context.GetValidationMessages().Count();
            Interlocked.Increment(ref form.Validations);
            form.LastValidatedAt = DateTimeOffset.UtcNow;
            form.LastValidationPassed = messages == 0;

            string model = BevToolsTypeNames.Short(context.Model.GetType());
            BevToolsComponentRecord owner = form.Owner;
            _session.Timeline.Record(new BevToolsEvent
            {
                Kind = BevToolsEventKind.Custom,
                Category = "form",
                Title = messages == 0 ? $"Form validated: {model} is valid" : $"Form validated: {model}, {messages} message{(messages == 1 ? string.Empty : "s")}",
                Detail = HasValidator(context, form) ? "on " + owner.DisplayName : "on " + owner.DisplayName + "; nothing validates it (no validator component listens)",
                Severity = messages == 0 ? BevToolsSeverity.Info : BevToolsSeverity.Warning,
                ComponentInstanceId = owner.InstanceId,
                ComponentName = owner.DisplayName,
                ParentEventId = trigger
            });
            _session.Touch();
        }
        catch
        {
            // Recording is diagnostics; a validation that cannot be recorded must not break the app's own validation.
        }
    }

    private BevToolsFormInfo Describe(Form form, EditContext context)
    {
        string[] validators = Validators(context, form).Select(DescribeValidator).Distinct(StringComparer.Ordinal).ToArray();
        string[] validationUis = Handlers(ValidationStateChangedField, context, null)
            .Select(h => h.Target)
            .Where(t => t is ValidationSummary || t is not null && IsValidationMessage(t.GetType()))
            .Select(t => BevToolsTypeNames.Short(t!.GetType()))
            .ToArray();

        var fields = new List<BevToolsFormField>();
        int totalMessages = 0;
        Dictionary<string, int> changes;
        lock (form.Changes)
        {
            changes = new Dictionary<string, int>(form.Changes, StringComparer.Ordinal);
        }

        // At most 100 fields and 20 messages per field are described.
        foreach (FieldIdentifier field in FieldIdentifiers(context).Take(100))
        {
            string name = FieldName(context.Model, field);
            string[] messages = context.GetValidationMessages(field).Take(20).Select(Message).ToArray();
            totalMessages += messages.Length;
            fields.Add(new BevToolsFormField(name, SafeIsModified(context, field), changes.GetValueOrDefault(name), messages));
            changes.Remove(name);
        }

        // Fields that changed but have no field state are still listed as modified.
        fields.AddRange(changes.Select(c => new BevToolsFormField(c.Key, true, c.Value, Array.Empty<string>())));

        int modelMessages = context.GetValidationMessages().Count();
        if (modelMessages > totalMessages)
        {
            fields.Add(new BevToolsFormField("(form)", false, 0, context.GetValidationMessages(new FieldIdentifier(context.Model, string.Empty)).Take(20).Select(Message).ToArray()));
        }

        BevToolsComponentRecord owner = form.Owner;
        var info = new BevToolsFormInfo(
            form.Id,
            BevToolsTypeNames.Short(context.Model.GetType()),
            owner.InstanceId,
            owner.DisplayName,
            validators,
            validationUis,
            SafeIsModified(context, null),
            modelMessages,
            fields,
            Volatile.Read(ref form.Validations),
            form.LastValidatedAt,
            form.LastValidationPassed,
            ValidatedMembers.GetOrAdd(context.Model.GetType(), ValidationAttributesOf));
        info = info with { HandlesSubmit = form.Holder.Component is EditForm ef && ef.OnSubmit.HasDelegate };
        return info;
    }

    private static bool IsValidationMessage(Type type)
    {
        for (Type? current = type; current is not null && current != typeof(object); current = current.BaseType)
        {
            if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(ValidationMessage<>))
            {
                return true;
            }
        }

        return false;
    }

    private string Message(string message)
    {
        return _session.ValueAccess == BevToolsValueAccess.None
            ? "«hidden»"
            : BevToolsRedactor.RedactText(message.Length > 200 ? message[..200] + "…" : message);
    }

    /// <summary>Reads the modified flag of a field or of the whole form; a failure counts as unmodified.</summary>
    private static bool SafeIsModified(EditContext context, FieldIdentifier? field)
    {
        try
        {
            return field is { } id ? context.IsModified(id) : context.IsModified();
        }
        catch
        {
            return false;
        }
    }

    private static IEnumerable<FieldIdentifier> FieldIdentifiers(EditContext context)
    {
        try
        {
            return FieldStatesField?.GetValue(context) is IDictionary states
                ? states.Keys.OfType<FieldIdentifier>().ToArray()
                : Array.Empty<FieldIdentifier>();
        }
        catch
        {
            return Array.Empty<FieldIdentifier>();
        }
    }

    private static string FieldName(object model, FieldIdentifier field)
    {
        return ReferenceEquals(field.Model, model) ? field.FieldName : BevToolsTypeNames.Short(field.Model.GetType()) + "." + field.FieldName;
    }

    /// <summary>Invocation list of a private multicast event field, minus the given handler and any handler of this assembly.</summary>
    private static Delegate[] Handlers(FieldInfo? eventField, EditContext context, Delegate? own)
    {
        try
        {
            return eventField?.GetValue(context) is Delegate list
                ? list.GetInvocationList().Where(h => own is null || !h.Equals(own)).Where(h => !IsBevTools(h)).ToArray()
                : Array.Empty<Delegate>();
        }
        catch
        {
            return Array.Empty<Delegate>();
        }
    }

    private static bool IsBevTools(Delegate handler)
    {
        return handler.Method.DeclaringType?.Assembly == typeof(BevToolsFormTracker).Assembly;
    }

    private static bool HasValidator(EditContext context, Form form)
    {
        return Validators(context, form).Length > 0;
    }

    /// <summary>The OnValidationRequested handlers a form has, minus the framework's form mapping handlers and this tracker's own.</summary>
    private static Delegate[] Validators(EditContext context, Form form)
    {
        return Handlers(ValidationRequestedField, context, form.OnValidationRequested)
            .Where(h => h.Method.DeclaringType is not { FullName: { } name } || !name.StartsWith("Microsoft.AspNetCore.Components.Forms.Mapping.", StringComparison.Ordinal))
            .ToArray();
    }

    /// <summary>Names a validation source by what it is, not by compiler-generated class names.</summary>
    private static string DescribeValidator(Delegate handler)
    {
        Type? declaring = handler.Method.DeclaringType;

        // Steps out of nested compiler-generated classes to the type that declares the handler.
        while (declaring?.DeclaringType is not null && (declaring.Name.StartsWith('<') || declaring.IsDefined(typeof(CompilerGeneratedAttribute), false)))
        {
            declaring = declaring.DeclaringType;
        }

        string declaringName = declaring?.FullName ?? declaring?.Name ?? "?";
        if (declaringName.Contains("ObjectGraphDataAnnotationsValidator", StringComparison.Ordinal))
        {
            return "ObjectGraphDataAnnotationsValidator";
        }

        if (declaringName.Contains("DataAnnotations", StringComparison.Ordinal))
        {
            return "DataAnnotationsValidator";
        }

        // Prefer the handler's target; a compiler-generated target falls back to the declaring type.
        Type? target = handler.Target?.GetType();
        return BevToolsTypeNames.Short(target is not null && !target.IsDefined(typeof(CompilerGeneratedAttribute), false) ? target : declaring ?? typeof(object));
    }

    private static string[] ValidationAttributesOf(Type model)
    {
        try
        {
            return model.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Select(p => (
                    p.Name,
                    Rules: p.GetCustomAttributes<ValidationAttribute>(true)
                        .Select(a => a.GetType().Name.Replace("Attribute", "", StringComparison.Ordinal))
                        .Distinct()
                        .ToArray()))
                .Where(p => p.Rules.Length > 0)
                .Select(p => p.Name + ": " + string.Join(", ", p.Rules))
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            foreach (Form form in _forms)
            {
                lock (form.Changes)
                {
                    form.Changes.Clear();
                }

                form.Validations = 0;
                form.LastValidatedAt = null;
                form.LastValidationPassed = null;
            }
        }
    }

    private sealed class Form
    {
        private readonly WeakReference<EditContext> _context;

        public Form(int id, EditContext context, BevToolsComponentRecord holder)
        {
            _context = new WeakReference<EditContext>(context);
            Id = id;
            Holder = holder;
            Changes = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        public int Id { get; }
        public BevToolsComponentRecord Holder { get; }

        /// <summary>The component a developer would name for this form: the nearest application component around it, or the holder itself.</summary>
        public BevToolsComponentRecord Owner => Holder.Component is EditForm ? NearestApplicationComponent(Holder) ?? Holder : NearestForm(Holder) ?? NearestApplicationComponent(Holder) ?? Holder;

        public EditContext? Context => _context.TryGetTarget(out EditContext? context) ? context : null;

        public Dictionary<string, int> Changes { get; }

        public int Validations;
        public DateTimeOffset? LastValidatedAt;
        public bool? LastValidationPassed;

        /// <summary>The handler subscribed to the context's validation requests.</summary>
        public EventHandler<ValidationRequestedEventArgs>? OnValidationRequested;

        /// <summary>The handler subscribed to count field changes.</summary>
        public EventHandler<FieldChangedEventArgs>? OnFieldChanged;

        /// <summary>True once the holder is disposed or the context has been collected.</summary>
        public bool IsGone => Holder.IsDisposed || Context is null;
    }
}

/// <summary>Describes the script behind an event dispatch.</summary>
public sealed class BevToolsFrameScript
{
    /// <summary>How the dispatch was set up.</summary>
    public string? Invoker { get; set; }

    /// <summary>The CLR type the dispatch reached.</summary>
    public string? Type { get; set; }

    /// <summary>The JavaScript source of the listener.</summary>
    public string? Source { get; set; }

    /// <summary>The function named inside <see cref="Source"/>, when there is one.</summary>
    public string? Fn { get; set; }

    /// <summary>How long the dispatch took, in milliseconds.</summary>
    public double DurationMs { get; set; }
}
