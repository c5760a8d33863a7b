/*
 * Renders a modal search-and-command list for the BevTools panel and runs the chosen entry. Typed
 * text goes through OnInput into Rebuild, which reads the cascaded Host's session and graph to
 * fill _items. Each item carries a closure that acts on Host. BuildRenderTree draws those items
 * and highlights the one at _active. Arrow keys move _active with wrap-around, Enter or a click
 * passes an item to Execute, and Escape, a backdrop click or a finished item all end in Close,
 * which clears the Ui flag and asks Host to refresh and place focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.BevTools;

/// <summary>The Ctrl+K command palette: quick search across every category (components, errors,
/// requests, logs, services, timeline events) plus dynamically generated command items,
/// navigable with the keyboard.</summary>
public class BevToolsCommandPalette : ComponentBase, IDisposable
{
    /// <summary>
    /// Rebuild, Execute and Close all dereference Host with the null-forgiving operator, so the
    /// palette only works when rendered inside a cascade that supplies a BevToolsPanel.
    /// </summary>
    [CascadingParameter] public BevToolsPanel? Host { get; set; }

    /// <summary>
    /// Seeds the search text, and with it the first result list, each time parameters are set.
    /// </summary>
    [Parameter] public string? Initial { get; set; }

    /// <summary>
    /// Filled by the element reference capture in BuildRenderTree, so it is only usable for
    /// focusing after a render has happened.
    /// </summary>
    private ElementReference _input;
    private string _text = "";
    private List<Item> _items = new();
    /// <summary>
    /// Index into _items of the highlighted row; Rebuild resets it to 0 whenever it falls outside
    /// the new list.
    /// </summary>
    private int _active;
    /// <summary>
    /// Guards OnAfterRenderAsync so the search box is focused once, not on every re-render.
    /// </summary>
    private bool _focused;

    protected override void OnParametersSet()
    {
        _text = Initial ?? "";
        Rebuild();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focused)
        {
            _focused = true;
            // JS interop failures are swallowed, so a failed or disconnected focus call leaves the
            // palette usable without focus.
            try { await _input.FocusAsync(); }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException) { }
        }
    }

    private void OnInput(string value)
    {
        _text = value ?? "";
        // Any edit moves the highlight back to the first result, since the old index may point at
        // an unrelated row.
        _active = 0;
        Rebuild();
    }

    private void Rebuild()
    {
        var session = Host!.Session;
        var items = new List<Item>();
        var text = _text.Trim();

        // Text starting with '>' or an empty box switches to command-only mode; the trimmed text,
        // '>' included, is handed to Search with a limit of 14. For example, an empty box lists up
        // to 14 commands and nothing else.
        if (text.StartsWith('>') || text.Length == 0)
        {
            foreach (var match in session.Commands.Search(text, 14))
            {
                var cmd = match.Command; var arg = match.Argument;
                // The title shows the parsed argument when there is one, or a trailing ellipsis
                // plus the "accepts text" hint when the command takes an argument but none was
                // given.
                items.Add(new Item(cmd.Category, cmd.Title + (arg != null ? " " + arg : cmd.AcceptsArgument ? " …" : ""),
                    arg == null && cmd.AcceptsArgument ? "accepts text" : null,
                    () => cmd.ExecuteAsync(Host!, arg)));
            }
            _items = items;
            if (_active >= _items.Count) _active = 0;
            return;
        }

        // Components are matched case-insensitively on display name, skipping disposed and
        // BevTools' own components. Shorter names come first and at most 6 are kept, so "Counter"
        // ranks above "CounterList".
        foreach (var c in session.Components.All.Where(c => !c.IsDisposed && !c.IsBevTools
                 && c.DisplayName.Contains(text, StringComparison.OrdinalIgnoreCase))
                 .OrderBy(c => c.DisplayName.Length).Take(6))
        {
            // Only the id is copied into a local, so the closure selects the component by id when
            // it runs.
            var id = c.InstanceId;
            items.Add(new Item("Component", c.DisplayName, $"{c.RenderCount} renders · {BevToolsFmt.Ms(c.TotalRenderMs)}",
                () =>
                {
                    Host!.SelectComponent(id);
                    return Task.CompletedTask;
                }));
        }
        // The snapshot is reversed before filtering, so Take(4) keeps the last four matching
        // entries of the snapshot; both message and exception type are searched.
        foreach (var e in session.Errors.Snapshot().Reverse()
                 .Where(e => e.Message.Contains(text, StringComparison.OrdinalIgnoreCase)
                          || e.ExceptionType.Contains(text, StringComparison.OrdinalIgnoreCase)).Take(4))
        {
            var id = e.Id;
            items.Add(new Item("Error", e.Message, BevToolsFmt.Time(e.At),
                () =>
                {
                    Host!.SelectError(id);
                    return Task.CompletedTask;
                }));
        }
        foreach (var h in session.Http.Snapshot().Reverse()
                 .Where(h => h.Url.Contains(text, StringComparison.OrdinalIgnoreCase)).Take(4))
        {
            var id = h.Id;
            // The hint falls back from status code to error text to "pending".
            items.Add(new Item("Network", h.Method + " " + h.Url, h.StatusCode?.ToString() ?? h.Error ?? "pending",
                () =>
                {
                    Host!.SelectHttp(id);
                    return Task.CompletedTask;
                }));
        }
        foreach (var l in session.Logs.Snapshot().Reverse()
                 .Where(l => l.Text.Contains(text, StringComparison.OrdinalIgnoreCase)
                          || l.Category.Contains(text, StringComparison.OrdinalIgnoreCase)).Take(4))
        {
            var id = l.Id;
            items.Add(new Item("Log", l.Text, l.LevelLabel + " · " + l.ShortCategory + " · " + BevToolsFmt.Time(l.At),
                () =>
                {
                    Host!.SelectLog(id);
                    return Task.CompletedTask;
                }));
        }
        // The service section is skipped while Host has no graph; shadowed registrations are never
        // offered.
        var graph = Host!.Graph;
        if (graph != null)
        {
            foreach (var svc in graph.Services
                     .Where(s => !s.IsShadowed && s.ServiceTypeName.Contains(text, StringComparison.OrdinalIgnoreCase)).Take(4))
            {
                var name = svc.ServiceTypeName;
                items.Add(new Item("Service", name, BevToolsFmt.Lifetime(svc.Lifetime),
                    () =>
                    {
                        Host!.ShowPanel("services", name);
                        return Task.CompletedTask;
                    }));
            }
        }
        foreach (var e in session.Timeline.Snapshot().Reverse()
                 .Where(e => e.Title.Contains(text, StringComparison.OrdinalIgnoreCase)).Take(4))
        {
            var id = e.Id;
            items.Add(new Item("Event", e.Title, BevToolsFmt.Time(e.Timestamp),
                () =>
                {
                    Host!.SelectEvent(id);
                    return Task.CompletedTask;
                }));
        }
        // Outside command mode, commands still appear, but capped at 4 and without the "…"
        // argument marker.
        foreach (var cmd in session.Commands.Search(text, 4))
        {
            var c = cmd.Command; var arg = cmd.Argument;
            items.Add(new Item("Command", c.Title + (arg != null ? " " + arg : ""), null,
                () => c.ExecuteAsync(Host!, arg)));
        }
        // This entry is added unconditionally, so a non-command search is never empty and "No
        // matches." can only appear in command mode.
        items.Add(new Item("Timeline", "Filter timeline by \"" + text + "\"", null,
            () =>
            {
                Host!.ShowPanel("timeline", text);
                return Task.CompletedTask;
            }));

        _items = items;
        if (_active >= _items.Count) _active = 0;
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            // Both arrows wrap. With 5 items, ArrowDown from index 4 gives (4+1)%5 = 0, and
            // ArrowUp from 0 gives (0-1+5)%5 = 4. Adding Count before the modulo keeps the result
            // non-negative.
            case "ArrowDown": _active = _items.Count > 0 ? (_active + 1) % _items.Count : 0; break;
            case "ArrowUp": _active = _items.Count > 0 ? (_active - 1 + _items.Count) % _items.Count : 0; break;
            case "Enter":
                // Guards against an empty list, where index 0 would be out of range.
                if (_active < _items.Count) await Execute(_items[_active]);
                break;
            case "Escape":
                Close();
                break;
        }
    }

    /// <summary>
    /// The palette closes whether the action succeeds or throws. A thrown exception becomes a Host
    /// notification with its message passed through BevToolsRedactor first.
    /// </summary>
    private async Task Execute(Item item)
    {
        try { await item.Action(); }
        catch (Exception ex) { Host!.Notify("Command failed: " + BevToolsRedactor.RedactText(ex.Message)); }
        Close(afterCommand: true);
    }

    private void Close() => Close(afterCommand: false);

    private void Close(bool afterCommand)
    {
        // The palette's visibility lives in Host.Ui rather than in this component, so closing
        // means flipping that flag and having Host re-render.
        Host!.Ui.CommandPaletteOpen = false;
        Host.Ui.Touch();
        // After the next render: land on the active tab when a command ran and the panel is
        // still open; otherwise return focus to the palette opener.
        Host.FocusAfterRender(afterCommand && Host.Ui.IsOpen
            ? ".bev-tab.bev-active" : "[data-bev-palette-opener]", preferOpener: true);
        Host.Refresh();
    }

    /// <summary>Refocuses the search box when Tab/Shift+Tab exits the palette: the wrap
    /// sentinels form the lap, so without this the first/last result item would be where
    /// the lap lands.</summary>
    private async Task FocusInputAsync()
    {
        // This catch covers more exception types than the first-render focus call, adding
        // OperationCanceledException and InvalidOperationException.
        try { await _input.FocusAsync(); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or OperationCanceledException or InvalidOperationException) { }
    }

    public void Dispose() { }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The backdrop closes the palette on click. The inner dialog stops click propagation, so
        // clicks inside it never reach this handler.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-palette-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (Action)Close));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bev-palette");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-label", "Search and commands");
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        // Keydown propagation is stopped at the dialog, so arrow keys, Enter and Escape are
        // handled here and not by handlers further out.
        builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddEventStopPropagationAttribute(10, "onkeydown", true);

        // This focusable sentinel sits before the input and the matching one after the list.
        // Focusing either one sends focus back to the search box, which keeps Tab inside the
        // dialog.
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "tabindex", "0");
        builder.AddAttribute(13, "class", "bev-focus-sentinel");
        builder.AddAttribute(14, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, FocusInputAsync));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n        ");

        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "text");
        builder.AddAttribute(18, "placeholder", "Search components, errors, requests… or type > for commands");
        builder.AddAttribute(19, "aria-label", "Search, or type > for commands");
        builder.AddAttribute(20, "role", "combobox");
        builder.AddAttribute(21, "aria-expanded", "true");
        builder.AddAttribute(22, "aria-controls", "bev-palette-list");
        builder.AddAttribute(23, "aria-autocomplete", "list");
        // This points at the id given to the highlighted row below, so assistive technology
        // follows _active while focus stays in the input.
        builder.AddAttribute(24, "aria-activedescendant", _items.Count > 0 ? "bev-palette-item-" + _active : null);
        builder.AddAttribute(25, "autocomplete", "off");
        builder.AddAttribute(26, "spellcheck", "false");
        builder.AddAttribute(27, "value", BindConverter.FormatValue(_text));
        // The binder runs OnInput on every keystroke, and SetUpdatesAttributeName tells the
        // renderer that this event updates the input's value.
        builder.AddAttribute(28, "oninput", EventCallback.Factory.CreateBinder(this, value => OnInput(value ?? ""), _text));
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(29, value => _input = value);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "bev-palette-list");
        builder.AddAttribute(33, "id", "bev-palette-list");
        builder.AddAttribute(34, "role", "listbox");
        builder.AddAttribute(35, "aria-label", "Results");
        var index = 0;
        foreach (var item in _items)
        {
            // A fresh local per iteration gives each row's mouseenter closure its own index, not
            // the shared counter.
            var i = index++;
            builder.OpenElement(36, "div");
            // Every row reuses sequence numbers 36–51, the usual pattern for content generated in
            // a loop.
            builder.AddAttribute(37, "class", "bev-palette-item " + (i == _active ? "bev-active" : ""));
            builder.AddAttribute(38, "id", "bev-palette-item-" + i);
            builder.AddAttribute(39, "role", "option");
            builder.AddAttribute(40, "aria-selected", i == _active ? "true" : "false");
            // Clicking a row runs it directly, while hovering only moves the highlight, so Enter
            // then acts on the hovered row.
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Execute(item)));
            builder.AddAttribute(42, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _active = i; }));

            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "bev-cat");
            builder.AddContent(45, item.Category);
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n                    ");
            builder.OpenElement(47, "span");
            builder.AddContent(48, item.Title);
            builder.CloseElement();
            // The hint span is left out entirely for items without a hint.
            if (item.Hint != null)
            {
                builder.OpenElement(49, "span");
                builder.AddAttribute(50, "class", "bev-hint");
                builder.AddContent(51, item.Hint);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (_items.Count == 0)
        {
            // This placeholder row has no id, role or handlers, so it can never become the active
            // descendant.
            builder.AddMarkupContent(52, "<div class=\"bev-palette-item bev-muted\">No matches.</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n        ");

        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "tabindex", "0");
        builder.AddAttribute(56, "class", "bev-focus-sentinel");
        builder.AddAttribute(57, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, FocusInputAsync));
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n        ");
        builder.AddMarkupContent(59, "<div class=\"bev-palette-footer\">↑↓ navigate · Enter run · Esc close · \"&gt;\" commands · \"kind:render\", \"component:12\", \"status:failed\" filters</div>");

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A result row: a category label, a display title, an optional hint, and the action that
    /// Execute awaits.
    /// </summary>
    private sealed record Item(string Category, string Title, string? Hint, Func<Task> Action);
}
