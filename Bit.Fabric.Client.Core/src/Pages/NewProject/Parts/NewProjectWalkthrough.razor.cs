/*
 * Plays a looping, captioned animation of setting up a new project on the visitor's operating
 * system, drawn entirely with hand-built render-tree calls. The Computer parameter picks one of
 * three fixed scene lists. A background loop starts after the first render, moves to the next
 * scene once the current one's duration has elapsed, and rerenders. The control bar lets the
 * visitor step back, step forward or pause. Each render draws the desktop for the operating
 * system, then the markup for the current scene key, then the counter, caption and controls, and a
 * change of Computer restarts from the first scene.
 */
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public class NewProjectWalkthrough : NewProjectPartBase
{
    /// <summary>
    /// Shown as the copyable line on the site scene and as the pasted text in the terminal scenes;
    /// it goes through AddContent, so it appears as text, not markup.
    /// </summary>
    [Parameter]
    public string Line { get; set; } = string.Empty;

    /// <summary>
    /// Chooses the scene list, desktop chrome, prompts and key hints; any value other than Windows
    /// or MacOs gets the Linux versions.
    /// </summary>
    [Parameter]
    public NewProjectComputer Computer { get; set; }

    /// <summary>
    /// Shown in browser address bars, the landing and app headers, the editor title and the
    /// setting-up line; its first character becomes the logo letter through Initial.
    /// </summary>
    [Parameter]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Length of one step of the playback loop. Every scene duration is a multiple of it, so
    /// elapsed lands exactly on each duration: a 3200 ms scene takes 32 ticks.
    /// </summary>
    private const int TickMilliseconds = 100;

    /// <summary>
    /// Bare attribute put on every element this class opens itself, the same text written into
    /// every markup literal below, so all elements of the component carry one identical marker; the
    /// two must be changed together.
    /// </summary>
    private const string Scope = "b-vjq5qtjinn";

    /// <summary>
    /// Raw markup for the pointer arrow plus a ripple element, inserted by Cursor and by the
    /// paste-click scene.
    /// </summary>
    private const string Arrow = "<svg viewBox=\"0 0 16 22\" b-vjq5qtjinn><path d=\"M1 1v16.5l4.2-4.1 2.9 6.9 2.9-1.2-2.9-6.8h5.9Z\" b-vjq5qtjinn></path></svg><i class=\"np-mv-ripple\" b-vjq5qtjinn></i>";

    /// <summary>
    /// Position in the current scene list; wrapped by Play and GoTo, reset to 0 when Computer
    /// changes, and clamped again by Current.
    /// </summary>
    private int index;
    /// <summary>
    /// Milliseconds counted toward the current scene's duration; cleared on every scene change,
    /// whether automatic or from the controls.
    /// </summary>
    private int elapsed;
    /// <summary>
    /// While set, Play keeps ticking but stops adding to elapsed, so resuming continues from the
    /// time already counted.
    /// </summary>
    private bool isPaused;
    private NewProjectComputer shownFor; // to start over when the operating system changes

    /// <summary>
    /// Resolved on every access from Computer, so a changed parameter switches lists at once; the
    /// lists are static and shared by all instances.
    /// </summary>
    private Scene[] Scenes
    {
        get => Computer switch
        {
            NewProjectComputer.Windows => windowsScenes,
            NewProjectComputer.MacOs => macScenes,
            _ => linuxScenes
        };
    }

    /// <summary>
    /// Clamps index to the last scene so a stale index never overruns a shorter list: index 10
    /// against the nine Linux scenes yields scene 8.
    /// </summary>
    private Scene Current => Scenes[Math.Min(index, Scenes.Length - 1)];

    /// <summary>
    /// Lower-case name used in CSS class names, the stage key and the branch tests in the render
    /// methods; the strings compared there must match these three.
    /// </summary>
    private string Os
    {
        get => Computer switch
        {
            NewProjectComputer.Windows => "windows",
            NewProjectComputer.MacOs => "mac",
            _ => "linux"
        };
    }

    /// <summary>
    /// Takes the first UTF-16 character of Name in invariant upper case, so "shop" gives "S"; a
    /// null or empty Name gives "M".
    /// </summary>
    private string Initial => string.IsNullOrEmpty(Name) ? "M" : Name[..1].ToUpperInvariant();

    /// <summary>
    /// Each Scene pairs a key, which Caption and RenderScene switch on, with how long it stays
    /// before the loop advances. Only this list has start, paste-click and allow, and its eleven
    /// durations add up to 40.4 seconds per pass.
    /// </summary>
    private static readonly Scene[] windowsScenes =
    [
        new("copy", 3200),
        new("start", 2600),
        new("search", 3400),
        new("paste-click", 3200),
        new("enter", 3000),
        new("allow", 3200),
        new("workbench", 3000),
        new("landing", 3000),
        new("app", 3200),
        new("prompt", 5600),
        new("yours", 7000),
    ];

    /// <summary>
    /// Ten scenes, 36.4 seconds per pass; spotlight and search both draw through RenderSpotlight,
    /// and pasting is shown with key hints.
    /// </summary>
    private static readonly Scene[] macScenes =
    [
        new("copy", 3200),
        new("spotlight", 2400),
        new("search", 3000),
        new("paste-keys", 3000),
        new("enter", 3000),
        new("workbench", 3000),
        new("landing", 3000),
        new("app", 3200),
        new("prompt", 5600),
        new("yours", 7000),
    ];

    /// <summary>
    /// Nine scenes, 33.8 seconds per pass; open takes the place of the search steps in the other
    /// lists and draws its own terminal.
    /// </summary>
    private static readonly Scene[] linuxScenes =
    [
        new("copy", 3200),
        new("open", 2800),
        new("paste-keys", 3000),
        new("enter", 3000),
        new("workbench", 3000),
        new("landing", 3000),
        new("app", 3200),
        new("prompt", 5600),
        new("yours", 7000),
    ];

    /// <summary>
    /// Restarts from the first scene only when Computer differs from the last value seen, so a
    /// change to Line or Name alone keeps the current position; isPaused is left as it is.
    /// </summary>
    protected override Task OnParamsSetAsync()
    {
        if (Computer != shownFor)
        {
            shownFor = Computer;
            index = 0;
            elapsed = 0;
        }

        return base.OnParamsSetAsync();
    }

    /// <summary>
    /// Starts the loop once, after the first render, without awaiting it, so this method returns
    /// while Play keeps running until the token from CurrentCancellationToken is cancelled.
    /// </summary>
    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();

        Play(CurrentCancellationToken);
    }

    /// <summary>
    /// Each unpaused tick adds 100 ms to elapsed. Once elapsed reaches the current scene's
    /// duration, the loop moves to the next scene, wrapping from last to first, and rerenders. On
    /// Windows, after 32 ticks on copy index becomes 1, and after yours at index 10 it becomes (10
    /// + 1) % 11 = 0.
    /// </summary>
    private async Task Play(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Delay observes the token, so a cancellation ends the wait with
                // OperationCanceledException instead of waiting for the loop condition.
                await Task.Delay(TickMilliseconds, cancellationToken);

                // Paused ticks still wait and loop, so the loop is ready to resume without being
                // restarted.
                if (isPaused)
                    continue;

                elapsed += TickMilliseconds;

                // The duration is read from Current on each tick, so after a jump from the
                // controls the new scene's duration applies to the next comparison.
                if (elapsed < Current.Milliseconds)
                    continue;

                elapsed = 0;
                index = (index + 1) % Scenes.Length;

                // InvokeAsync runs the refresh through the renderer's dispatcher, since the loop
                // resumes after an await outside its event handling; only scene changes render,
                // plain ticks do not.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
            // The visitor left.
        }
    }

    /// <summary>
    /// Adding the length before the modulo lets a step back from the first scene land on the last:
    /// with eleven scenes GoTo(-1) gives (-1 + 11) % 11 = 10, and GoTo(11) gives 0. Offsets down to
    /// minus the length wrap this way, which covers the index ± 1 the controls pass. Resetting
    /// elapsed gives the chosen scene its full duration.
    /// </summary>
    private void GoTo(int scene)
    {
        index = (scene + Scenes.Length) % Scenes.Length;
        elapsed = 0;
    }

    /// <summary>
    /// Leaves index and elapsed alone; the bar reads isPaused to pick its icon and label on the
    /// next render.
    /// </summary>
    private void TogglePause() => isPaused = !isPaused;

    /// <summary>
    /// Maps a scene key to its localized caption, with Mac wording for search, paste-keys and
    /// enter. Any key not listed, yours included, gets the final caption, so a new scene key needs
    /// its own arm here.
    /// </summary>
    private string Caption(string key) => key switch
    {
        "copy" => Localizer["NewProjectFilmCopy"],
        "start" => Localizer["NewProjectFilmStart"],
        "search" => Computer == NewProjectComputer.MacOs
            ? Localizer["NewProjectFilmSearchMac"]
            : Localizer["NewProjectFilmSearchWindows"],
        "spotlight" => Localizer["NewProjectFilmSpotlight"],
        "open" => Localizer["NewProjectFilmOpenLinux"],
        "paste-click" => Localizer["NewProjectFilmPasteClick"],
        "paste-keys" => Computer == NewProjectComputer.MacOs
            ? Localizer["NewProjectFilmPasteMac"]
            : Localizer["NewProjectFilmPasteKeys"],
        "enter" => Computer == NewProjectComputer.MacOs
            ? Localizer["NewProjectFilmEnterMac"]
            : Localizer["NewProjectFilmEnter"],
        "allow" => Localizer["NewProjectFilmAllow"],
        "workbench" => Localizer["NewProjectFilmWorkbenchOpens"],
        "landing" => Localizer["NewProjectFilmLandingOpens"],
        "app" => Localizer["NewProjectFilmAppOpens"],
        "prompt" => Localizer["NewProjectFilmPromptCaption"],
        _ => Localizer["NewProjectFilmYoursCaption"]
    };

    /// <summary>
    /// Looks up a localized string by resource key.
    /// </summary>
    private string Text(string key) => Localizer[key];

    /// <summary>
    /// Builds raw markup for the pointer; style carries inline custom properties such as the start
    /// offset and the move and click timings, and the scope attribute is included to match the
    /// other elements.
    /// </summary>
    private static string Cursor(string style) =>
        $"<span class=\"np-mv-cursor\" style=\"{style}\" {Scope}>{Arrow}</span>";

    /// <summary>
    /// Opens an element, using sequence for the element, sequence + 1 for the class and sequence +
    /// 2 for the scope attribute; with no class only sequence and sequence + 1 are used. Callers
    /// step the next number by three or two: the figure at 0 uses 0 to 2 and the caption starts at
    /// 3, while the code element at 40 uses 40 and 41 and its content follows at 42. The caller
    /// closes the element.
    /// </summary>
    private static void Open(RenderTreeBuilder builder, int sequence, string element, string? cssClass = null)
    {
        builder.OpenElement(sequence, element);

        if (cssClass is null)
        {
            builder.AddAttribute(sequence + 1, Scope);
            return;
        }

        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, Scope);
    }

    /// <summary>
    /// Builds the figure with its title, a frame holding the stage, and then the control bar.
    /// Sequence numbers are fixed per call site, and each render method keeps its own block, so the
    /// diff only compares frames from the same source position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        Open(builder, 0, "figure", "np-mv");

        Open(builder, 3, "figcaption", "np-mv-title");
        // The localized title format takes the computer's display name as its argument; the cast
        // takes the formatted string value.
        builder.AddContent(6, (string)Localizer["NewProjectFilmTitle", ComputerName(Computer)]);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n\n    ");

        Open(builder, 8, "div", "np-mv-frame");

        // Opened by hand because the stage carries extra attributes: the current key in data-scene
        // and aria-hidden, which hides the whole stage from assistive technology.
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "np-mv-stage is-" + Os);
        builder.AddAttribute(13, "data-scene", Current.Key);
        builder.AddAttribute(14, "aria-hidden", "true");
        builder.AddAttribute(15, Scope);
        // The key combines the operating system and scene index and changes with every scene. The
        // renderer therefore replaces the stage and all its children instead of patching them, so
        // anything running inside starts afresh.
        builder.SetKey($"{Os}-{index}");
        builder.AddMarkupContent(16, "<div class=\"np-mv-desktop\" b-vjq5qtjinn></div>");

        // Desktop chrome comes first so the scene's elements follow it in document order.
        RenderDesktop(builder);
        RenderScene(builder);

        // Closes the stage, then the frame; the bar follows the frame but stays inside the figure,
        // which closes last.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(373, "\n\n    ");

        RenderBar(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the fixed chrome for the operating system: a taskbar with a start button and three
    /// dock apps for Windows, a menu bar and a four-app dock for Mac, and only a menu bar for
    /// Linux.
    /// </summary>
    private void RenderDesktop(RenderTreeBuilder builder)
    {
        switch (Os)
        {
            case "windows":
                Open(builder, 17, "div", "np-mv-taskbar");
                Open(builder, 20, "span", "np-mv-start");
                builder.AddMarkupContent(23, "<i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i>");
                // The pointer is nested inside the start button only during the start scene.
                if (Current.Key == "start")
                {
                    builder.AddMarkupContent(24, Cursor("--from-x:26cqw;--from-y:-26cqw;--click-at:1.25s"));
                }
                builder.CloseElement();
                builder.AddMarkupContent(25, "<span class=\"np-mv-dock-app\" b-vjq5qtjinn></span><span class=\"np-mv-dock-app\" b-vjq5qtjinn></span><span class=\"np-mv-dock-app\" b-vjq5qtjinn></span>");
                builder.CloseElement();
                break;
            case "mac":
                builder.AddMarkupContent(26, "<div class=\"np-mv-menubar\" b-vjq5qtjinn><i b-vjq5qtjinn></i><b b-vjq5qtjinn></b><b b-vjq5qtjinn></b><b b-vjq5qtjinn></b></div>\n                    ");
                builder.AddMarkupContent(27, "<div class=\"np-mv-dock\" b-vjq5qtjinn><span class=\"np-mv-dock-app\" b-vjq5qtjinn></span><span class=\"np-mv-dock-app\" b-vjq5qtjinn></span><span class=\"np-mv-dock-app\" b-vjq5qtjinn></span><span class=\"np-mv-dock-app\" b-vjq5qtjinn></span></div>");
                break;
            default:
                builder.AddMarkupContent(28, "<div class=\"np-mv-menubar is-linux\" b-vjq5qtjinn><b b-vjq5qtjinn></b><b b-vjq5qtjinn></b><i b-vjq5qtjinn></i></div>");
                break;
        }
    }

    /// <summary>
    /// Dispatches on the current key. Copy and start share the site drawing; search goes to the
    /// start-menu search on Windows and to the spotlight otherwise. The four terminal keys share
    /// one drawing, and any key not listed, prompt included, draws the editor scene.
    /// </summary>
    private void RenderScene(RenderTreeBuilder builder)
    {
        switch (Current.Key)
        {
            case "copy":
            case "start":
                RenderSite(builder);
                break;
            // The guarded label must come before the plain search label so Windows takes this
            // branch.
            case "search" when Os == "windows":
                RenderStartSearch(builder);
                break;
            case "search":
            case "spotlight":
                RenderSpotlight(builder);
                break;
            // The Linux terminal opens with a key combination, so this scene shows the keys and an
            // empty terminal inline instead of calling RenderTerminal.
            case "open":
                builder.AddMarkupContent(71, "<div class=\"np-mv-keys\" b-vjq5qtjinn><kbd b-vjq5qtjinn>Ctrl</kbd><span b-vjq5qtjinn>+</span><kbd b-vjq5qtjinn>Alt</kbd><span b-vjq5qtjinn>+</span><kbd b-vjq5qtjinn>T</kbd></div>\n                    ");
                builder.AddMarkupContent(72, "<div class=\"np-mv-window is-terminal is-late\" b-vjq5qtjinn><div class=\"np-mv-window-bar\" b-vjq5qtjinn>Terminal</div>\n                        <div class=\"np-mv-window-body\" b-vjq5qtjinn><span class=\"np-mv-prompt\" b-vjq5qtjinn>you@linux:~$</span><span class=\"np-mv-caret\" b-vjq5qtjinn></span></div></div>");
                break;
            case "enter":
            case "allow":
            case "paste-click":
            case "paste-keys":
                RenderTerminal(builder);
                break;
            case "workbench":
                RenderWorkbench(builder);
                break;
            case "landing":
                RenderLanding(builder);
                break;
            case "app":
                RenderApp(builder);
                break;
            case "yours":
                RenderYours(builder);
                break;
            default:
                RenderPrompt(builder);
                break;
        }
    }

    /// <summary>
    /// Draws a browser window showing Line next to a copy button, with both its before and after
    /// labels rendered. In the copy scene a pointer sits in the button; in the start scene the
    /// window is marked as behind and the start menu is drawn after it.
    /// </summary>
    private void RenderSite(RenderTreeBuilder builder)
    {
        // A null suffix concatenates as empty, leaving only a trailing space in the class list;
        // RenderSpotlight and RenderTerminal build classes the same way.
        Open(builder, 29, "div", "np-mv-window is-browser " + (Current.Key == "start" ? "is-behind" : null));
        builder.AddMarkupContent(32, "<div class=\"np-mv-window-bar\" b-vjq5qtjinn><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><span class=\"np-mv-url\" b-vjq5qtjinn>workshop.example/new</span></div>\n                        ");
        Open(builder, 33, "div", "np-mv-window-body np-mv-site");
        builder.AddMarkupContent(36, "<span class=\"np-mv-line is-title\" b-vjq5qtjinn></span>\n                            <span class=\"np-mv-line\" b-vjq5qtjinn></span>\n                            <span class=\"np-mv-line is-short\" b-vjq5qtjinn></span>\n                            ");
        Open(builder, 37, "div", "np-mv-linebox");

        Open(builder, 40, "code");
        // AddContent writes Line as text, so characters such as < show literally.
        builder.AddContent(42, Line);
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n                                ");

        Open(builder, 44, "span", "np-mv-copy");
        Open(builder, 47, "span", "is-before");
        builder.AddContent(50, Text("NewProjectCopy"));
        builder.CloseElement();
        Open(builder, 51, "span", "is-after");
        builder.AddMarkupContent(54, "✓ ");
        builder.AddContent(55, Text("NewProjectCopied"));
        builder.CloseElement();
        if (Current.Key == "copy")
        {
            builder.AddMarkupContent(56, Cursor("--from-x:-18cqw;--from-y:22cqw"));
        }
        builder.CloseElement();

        // Closes the line box, the window body and the window in that order, so the start menu
        // that follows is a sibling of the window.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (Current.Key == "start")
        {
            builder.AddMarkupContent(57, "<div class=\"np-mv-startmenu is-opening\" b-vjq5qtjinn><div class=\"np-mv-search\" b-vjq5qtjinn><span class=\"np-mv-search-icon\" b-vjq5qtjinn></span><span class=\"np-mv-caret\" b-vjq5qtjinn></span></div>\n                            <div class=\"np-mv-tiles\" b-vjq5qtjinn><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i></div></div>");
        }
    }

    /// <summary>
    /// Static because it uses only constant markup. It emits as one block a start menu with typed
    /// search text, a result row, and a pointer that moves to the result and clicks.
    /// </summary>
    private static void RenderStartSearch(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(58,
            "<div class=\"np-mv-startmenu\" b-vjq5qtjinn><div class=\"np-mv-search\" b-vjq5qtjinn><span class=\"np-mv-search-icon\" b-vjq5qtjinn></span><span class=\"np-mv-typed\" style=\"--chars:10\" b-vjq5qtjinn>powershell</span><span class=\"np-mv-caret\" b-vjq5qtjinn></span></div>\n                        " +
            "<div class=\"np-mv-result\" b-vjq5qtjinn><span class=\"np-mv-app\" b-vjq5qtjinn></span>Windows PowerShell" +
            Cursor("--from-x:4cqw;--from-y:30cqw;--move-at:1.6s;--click-at:2.65s") +
            "</div></div>");
    }

    /// <summary>
    /// Serves both Mac scenes. Spotlight shows an empty, opening search box and its key
    /// combination; search adds the typed text, a result row and a return key hint marked late.
    /// </summary>
    private void RenderSpotlight(RenderTreeBuilder builder)
    {
        var searching = Current.Key == "search";

        Open(builder, 59, "div", "np-mv-spotlight " + (Current.Key == "spotlight" ? "is-opening" : null));
        Open(builder, 62, "div", "np-mv-search");
        builder.AddMarkupContent(65, "<span class=\"np-mv-search-icon\" b-vjq5qtjinn></span>");
        if (searching)
        {
            builder.AddMarkupContent(66, "<span class=\"np-mv-typed\" style=\"--chars:8\" b-vjq5qtjinn>Terminal</span>");
        }
        builder.AddMarkupContent(67, "<span class=\"np-mv-caret\" b-vjq5qtjinn></span>");
        builder.CloseElement();
        if (searching)
        {
            builder.AddMarkupContent(68, "<div class=\"np-mv-result\" b-vjq5qtjinn><span class=\"np-mv-app\" b-vjq5qtjinn></span>Terminal</div>");
        }
        builder.CloseElement();

        if (Current.Key == "spotlight")
        {
            builder.AddMarkupContent(69, "<div class=\"np-mv-keys\" b-vjq5qtjinn><kbd b-vjq5qtjinn>⌘</kbd><span b-vjq5qtjinn>+</span><kbd class=\"is-space\" b-vjq5qtjinn>Space</kbd></div>");
        }
        else
        {
            builder.AddMarkupContent(70, "<div class=\"np-mv-keys is-late\" b-vjq5qtjinn><kbd class=\"is-wide\" b-vjq5qtjinn>return ↵</kbd></div>");
        }
    }

    /// <summary>
    /// Draws the terminal for paste-click, paste-keys, enter and allow. Line always follows the
    /// prompt and is marked as arriving only in the paste scenes. Paste-click adds a labelled
    /// pointer, and enter and allow add three output lines. After the window closes, the scene adds
    /// its key hints or, for allow, the permission prompt.
    /// </summary>
    private void RenderTerminal(RenderTreeBuilder builder)
    {
        var key = Current.Key;

        // In the allow scene the terminal is marked as behind so the permission prompt drawn later
        // sits in front of it.
        Open(builder, 73, "div", "np-mv-window is-terminal " + (key == "allow" ? "is-behind" : null));

        Open(builder, 76, "div", "np-mv-window-bar");
        builder.AddContent(79, Os == "windows" ? "Windows PowerShell" : "Terminal");
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n                        ");

        Open(builder, 81, "div", "np-mv-window-body");

        Open(builder, 84, "span", "np-mv-prompt");
        builder.AddContent(87, Os switch
        {
            "windows" => "PS C:\\Users\\you>",
            "mac" => "you@Mac ~ %",
            _ => "you@linux:~$"
        });
        builder.CloseElement();
        builder.AddMarkupContent(88, "\n                            ");

        // The ordinal prefix test matches both paste-click and paste-keys.
        Open(builder, 89, "span", "np-mv-pasted " + (key.StartsWith("paste", StringComparison.Ordinal) ? "is-arriving" : null));
        builder.AddContent(92, Line);
        builder.CloseElement();

        if (key == "paste-click")
        {
            Open(builder, 93, "span", "np-mv-spot");
            // Opened by hand so the cursor span gets an inline style as well as its class; the
            // localized label is a separate child inside it.
            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "np-mv-cursor");
            builder.AddAttribute(98, "style", "--from-x:-4cqw;--from-y:24cqw");
            builder.AddAttribute(99, Scope);
            builder.AddMarkupContent(100, Arrow);
            Open(builder, 101, "span", "np-mv-cursor-label");
            builder.AddContent(104, Text("NewProjectFilmRightClick"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Each output line carries its position in --at, from 0 to 2. The last line formats Name
        // into the localized setting-up text and sets dir to auto so its direction follows its own
        // content.
        if (key == "enter" || key == "allow")
        {
            builder.AddMarkupContent(105, "<span class=\"np-mv-output\" style=\"--at:0\" b-vjq5qtjinn>✓ .NET SDK</span>\n                                ");
            builder.AddMarkupContent(106, "<span class=\"np-mv-output\" style=\"--at:1\" b-vjq5qtjinn>✓ bit CLI</span>\n                                ");
            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "np-mv-output");
            builder.AddAttribute(109, "style", "--at:2");
            builder.AddAttribute(110, "dir", "auto");
            builder.AddAttribute(111, Scope);
            builder.AddContent(112, (string)Localizer["NewProjectFilmSettingUp", Name]);
            builder.CloseElement();
        }

        // Closes the window body and the terminal window before the key hints and prompt, which
        // sit beside it on the stage.
        builder.CloseElement();
        builder.CloseElement();

        // Mac shows Command+V and the other systems Ctrl+Shift+V; only the Mac and Linux lists
        // contain paste-keys.
        if (key == "paste-keys")
        {
            Open(builder, 113, "div", "np-mv-keys");
            if (Os == "mac")
            {
                builder.AddMarkupContent(116, "<kbd b-vjq5qtjinn>⌘</kbd>");
                builder.AddMarkupContent(117, "<span b-vjq5qtjinn>+</span>");
                builder.AddMarkupContent(118, "<kbd b-vjq5qtjinn>V</kbd>");
            }
            else
            {
                builder.AddMarkupContent(119, "<kbd b-vjq5qtjinn>Ctrl</kbd>");
                builder.AddMarkupContent(120, "<span b-vjq5qtjinn>+</span>");
                builder.AddMarkupContent(121, "<kbd b-vjq5qtjinn>Shift</kbd>");
                builder.AddMarkupContent(122, "<span b-vjq5qtjinn>+</span>");
                builder.AddMarkupContent(123, "<kbd b-vjq5qtjinn>V</kbd>");
            }
            builder.CloseElement();
        }
        else if (key == "enter")
        {
            Open(builder, 124, "div", "np-mv-keys");
            Open(builder, 127, "kbd", "is-wide");
            builder.AddContent(130, Os == "mac" ? "return ↵" : "Enter ↵");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (key == "allow")
        {
            RenderPermissionPrompt(builder);
        }
    }

    /// <summary>
    /// Reached only from the allow scene, which only the Windows list has. Draws a dimming layer
    /// and a dialog with a heading, a question, and yes and no buttons, with a pointer nested in
    /// the yes button on its own move and click timing.
    /// </summary>
    private void RenderPermissionPrompt(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(131, "<div class=\"np-mv-dim\" b-vjq5qtjinn></div>\n                        ");
        Open(builder, 132, "div", "np-mv-uac");

        Open(builder, 135, "div", "np-mv-uac-head");
        builder.AddContent(138, Text("NewProjectFilmUac"));
        builder.CloseElement();
        builder.AddMarkupContent(139, "\n                            ");

        Open(builder, 140, "div", "np-mv-uac-body");
        Open(builder, 143, "b");
        builder.AddContent(145, Text("NewProjectFilmUacQuestion"));
        builder.CloseElement();
        builder.AddMarkupContent(146, "\n                                ");

        Open(builder, 147, "div", "np-mv-uac-actions");
        Open(builder, 150, "span", "np-mv-uac-yes");
        builder.AddContent(153, Text("NewProjectFilmYes"));
        builder.AddMarkupContent(154, Cursor("--from-x:14cqw;--from-y:20cqw;--move-at:.5s;--click-at:1.55s"));
        builder.CloseElement();
        Open(builder, 155, "span");
        builder.AddContent(157, Text("NewProjectFilmNo"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // Opens a browser window whose address bar shows the project's name and a page label; the caller closes it.
    private void OpenBrowserWindow(RenderTreeBuilder builder, int sequence, string labelKey)
    {
        // Uses sequence through sequence + 12, so callers continue at sequence + 13:
        // RenderWorkbench passes 158 and resumes at 171.
        Open(builder, sequence, "div", "np-mv-window is-browser is-arriving");
        Open(builder, sequence + 3, "div", "np-mv-window-bar");
        builder.AddMarkupContent(sequence + 6, "<i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i>");
        Open(builder, sequence + 7, "span", "np-mv-url");
        builder.AddContent(sequence + 10, Name);
        builder.AddMarkupContent(sequence + 11, " · ");
        builder.AddContent(sequence + 12, Text(labelKey));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The workbench body is one markup block of navigation lines and phone, tablet and desktop
    /// frames, so only the browser window needs closing.
    /// </summary>
    private void RenderWorkbench(RenderTreeBuilder builder)
    {
        OpenBrowserWindow(builder, 158, "NewProjectFilmWorkbench");
        builder.AddMarkupContent(171, "\n                        ");
        builder.AddMarkupContent(172, "<div class=\"np-mv-window-body np-mv-workbench\" b-vjq5qtjinn><div class=\"np-mv-wb-nav\" b-vjq5qtjinn><span class=\"np-mv-line\" b-vjq5qtjinn></span><span class=\"np-mv-line is-short\" b-vjq5qtjinn></span><span class=\"np-mv-line\" b-vjq5qtjinn></span><span class=\"np-mv-line is-short\" b-vjq5qtjinn></span></div>\n                            <div class=\"np-mv-wb-views\" b-vjq5qtjinn><div class=\"np-mv-device is-phone\" b-vjq5qtjinn><span class=\"np-mv-line\" b-vjq5qtjinn></span><span class=\"np-mv-block\" b-vjq5qtjinn></span><span class=\"np-mv-line is-short\" b-vjq5qtjinn></span></div>\n                                <div class=\"np-mv-device is-tablet\" b-vjq5qtjinn><span class=\"np-mv-line\" b-vjq5qtjinn></span><span class=\"np-mv-block\" b-vjq5qtjinn></span><span class=\"np-mv-line is-short\" b-vjq5qtjinn></span></div>\n                                <div class=\"np-mv-device is-desktop\" b-vjq5qtjinn><span class=\"np-mv-line\" b-vjq5qtjinn></span><span class=\"np-mv-block\" b-vjq5qtjinn></span><span class=\"np-mv-line is-short\" b-vjq5qtjinn></span></div></div></div>");
        builder.CloseElement();
    }

    /// <summary>
    /// Fills the browser window with a landing page: a navigation row with the logo letter, Name
    /// and a pill, then placeholder hero lines and a call-to-action pill. The last two closes end
    /// the body and then the window.
    /// </summary>
    private void RenderLanding(RenderTreeBuilder builder)
    {
        OpenBrowserWindow(builder, 173, "NewProjectFilmLanding");
        builder.AddMarkupContent(186, "\n                        ");
        Open(builder, 187, "div", "np-mv-window-body np-mv-landing");

        Open(builder, 190, "div", "np-mv-landing-nav");
        Open(builder, 193, "span", "np-mv-logo");
        builder.AddContent(196, Initial);
        builder.CloseElement();
        Open(builder, 197, "b");
        builder.AddContent(199, Name);
        builder.CloseElement();
        builder.AddMarkupContent(200, "<span class=\"np-mv-pill is-filled\" b-vjq5qtjinn></span>");
        builder.CloseElement();

        builder.AddMarkupContent(201, "\n                            <span class=\"np-mv-line is-hero\" b-vjq5qtjinn></span>\n                            <span class=\"np-mv-line is-hero is-short\" b-vjq5qtjinn></span>\n                            <span class=\"np-mv-line is-lede\" b-vjq5qtjinn></span>\n                            <span class=\"np-mv-pill is-filled is-cta\" b-vjq5qtjinn></span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Fills the browser window with a sample app screen: a top bar with the logo letter, Name, a
    /// localized sample tenant, a bell and a fixed avatar, then a card of localized sample lines
    /// and an ask line.
    /// </summary>
    private void RenderApp(RenderTreeBuilder builder)
    {
        OpenBrowserWindow(builder, 202, "NewProjectFilmApp");
        builder.AddMarkupContent(215, "\n                        ");
        Open(builder, 216, "div", "np-mv-window-body np-mv-app-screen");

        Open(builder, 219, "div", "np-mv-app-top");
        Open(builder, 222, "span", "np-mv-logo");
        builder.AddContent(225, Initial);
        builder.CloseElement();
        Open(builder, 226, "b");
        builder.AddContent(228, Name);
        builder.CloseElement();
        builder.AddMarkupContent(229, "\n                                ");
        Open(builder, 230, "span", "np-mv-tenant");
        builder.AddContent(233, Text("NewProjectSampleCompany"));
        builder.AddMarkupContent(234, " ⌄");
        builder.CloseElement();
        builder.AddMarkupContent(235, "\n                                <span class=\"np-mv-gap\" b-vjq5qtjinn></span>\n                                <span class=\"np-mv-bell\" b-vjq5qtjinn></span>\n                                ");
        builder.AddMarkupContent(236, "<span class=\"np-mv-avatar\" b-vjq5qtjinn>SA</span>");
        builder.CloseElement();
        builder.AddMarkupContent(237, "\n                            ");

        Open(builder, 238, "div", "np-mv-card");
        Open(builder, 241, "b");
        builder.AddContent(243, Text("NewProjectSampleWelcome"));
        builder.CloseElement();
        builder.AddMarkupContent(244, "\n                                ");
        Open(builder, 245, "span");
        builder.AddContent(247, Text("NewProjectSampleProfile"));
        builder.CloseElement();
        builder.AddMarkupContent(248, "\n                                ");
        Open(builder, 249, "span");
        builder.AddContent(251, Text("NewProjectSamplePasskeys"));
        builder.CloseElement();
        builder.AddMarkupContent(252, "\n                                ");
        Open(builder, 253, "span");
        builder.AddContent(255, Text("NewProjectSampleLanguages"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(256, "\n                            ");

        Open(builder, 257, "span", "np-mv-ask");
        builder.AddContent(260, Text("NewProjectSampleAsk"));
        builder.CloseElement();

        // Closes the body, then the window opened by OpenBrowserWindow.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a checkout browser window and a list of three promises in one container; the two
    /// items, the total and the pay button carry --at 0 to 3.
    /// </summary>
    private void RenderYours(RenderTreeBuilder builder)
    {
        Open(builder, 261, "div", "np-mv-yours");

        OpenBrowserWindow(builder, 264, "NewProjectFilmCheckout");
        builder.AddMarkupContent(277, "\n                            ");
        Open(builder, 278, "div", "np-mv-window-body np-mv-checkout");
        builder.OpenElement(281, "b");
        builder.AddAttribute(282, "dir", "auto");
        builder.AddAttribute(283, Scope);
        builder.AddContent(284, Text("NewProjectFilmCheckout"));
        builder.CloseElement();
        builder.AddMarkupContent(285, "\n                                ");
        builder.AddMarkupContent(286, "<div class=\"np-mv-item\" style=\"--at:0\" b-vjq5qtjinn><span class=\"np-mv-thumb\" b-vjq5qtjinn></span><span class=\"np-mv-line\" b-vjq5qtjinn></span><span class=\"np-mv-price\" b-vjq5qtjinn></span></div>\n                                ");
        builder.AddMarkupContent(287, "<div class=\"np-mv-item\" style=\"--at:1\" b-vjq5qtjinn><span class=\"np-mv-thumb\" b-vjq5qtjinn></span><span class=\"np-mv-line is-short\" b-vjq5qtjinn></span><span class=\"np-mv-price\" b-vjq5qtjinn></span></div>\n                                ");
        builder.AddMarkupContent(288, "<div class=\"np-mv-item is-total\" style=\"--at:2\" b-vjq5qtjinn><span class=\"np-mv-line is-short\" b-vjq5qtjinn></span><span class=\"np-mv-price\" b-vjq5qtjinn></span></div>\n                                ");
        builder.OpenElement(289, "span");
        builder.AddAttribute(290, "class", "np-mv-pay");
        builder.AddAttribute(291, "style", "--at:3");
        builder.AddAttribute(292, "dir", "auto");
        builder.AddAttribute(293, Scope);
        builder.AddContent(294, Text("NewProjectFilmPay"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(295, "\n                        ");

        builder.OpenElement(296, "ul");
        builder.AddAttribute(297, "class", "np-mv-promises");
        // The list direction follows IsRtl explicitly, unlike the dir=auto texts, which follow
        // their own content.
        builder.AddAttribute(298, "dir", IsRtl ? "rtl" : "ltr");
        builder.AddAttribute(299, Scope);
        // Each promise takes thirteen numbers: this one uses 300 to 312, the separator takes 313
        // and the next promise starts at 314.
        RenderPromise(builder, 300, 0, "ThisPC", "NewProjectFilmBuiltHere", "NewProjectFilmBuiltHereText");
        builder.AddMarkupContent(313, "\n                            ");
        RenderPromise(builder, 314, 1, "Lock", "NewProjectFilmPrivate", "NewProjectFilmPrivateText");
        builder.AddMarkupContent(327, "\n                            ");
        RenderPromise(builder, 328, 2, "Permissions", "NewProjectFilmYours", "NewProjectFilmYoursText");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws one list item: a filled circular BitIcon named iconName, then a span with the
    /// localized title in bold followed by the localized text. The at argument becomes the item's
    /// --at property.
    /// </summary>
    private void RenderPromise(RenderTreeBuilder builder, int sequence, int at, string iconName, string titleKey, string textKey)
    {
        builder.OpenElement(sequence, "li");
        builder.AddAttribute(sequence + 1, "style", $"--at:{at}");
        builder.AddAttribute(sequence + 2, Scope);

        builder.OpenComponent<BitIcon>(sequence + 3);
        builder.AddComponentParameter(sequence + 4, "IconName", iconName);
        builder.AddComponentParameter(sequence + 5, "Variant", (BitVariant?)BitVariant.Fill);
        builder.AddComponentParameter(sequence + 6, "Circular", true);
        builder.CloseComponent();

        // Open without a class takes two numbers, so the bold element starts at sequence + 9 and
        // its content sits at sequence + 11.
        Open(builder, sequence + 7, "span");
        Open(builder, sequence + 9, "b");
        builder.AddContent(sequence + 11, Text(titleKey));
        builder.CloseElement();
        builder.AddContent(sequence + 12, Text(textKey));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Default scene drawing: a zoom wrapper around an editor window titled with Name. Inside are
    /// placeholder explorer and editor lines and a chat panel whose input shows the localized
    /// prompt, a caret and a send mark.
    /// </summary>
    private void RenderPrompt(RenderTreeBuilder builder)
    {
        Open(builder, 341, "div", "np-mv-zoom");
        Open(builder, 344, "div", "np-mv-window is-code is-arriving");

        Open(builder, 347, "div", "np-mv-window-bar");
        builder.AddMarkupContent(350, "Visual Studio Code · ");
        builder.AddContent(351, Name);
        builder.CloseElement();
        builder.AddMarkupContent(352, "\n                            ");

        Open(builder, 353, "div", "np-mv-window-body np-mv-code");
        builder.AddMarkupContent(356, "<div class=\"np-mv-activity\" b-vjq5qtjinn><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i><i b-vjq5qtjinn></i></div>\n                                ");
        builder.AddMarkupContent(357, "<div class=\"np-mv-explorer\" b-vjq5qtjinn><span class=\"np-mv-line\" b-vjq5qtjinn></span><span class=\"np-mv-line is-short\" b-vjq5qtjinn></span><span class=\"np-mv-line\" b-vjq5qtjinn></span><span class=\"np-mv-line is-short\" b-vjq5qtjinn></span><span class=\"np-mv-line\" b-vjq5qtjinn></span></div>\n                                ");
        builder.AddMarkupContent(358, "<div class=\"np-mv-editor\" b-vjq5qtjinn><span class=\"np-mv-line\" style=\"--w:70%\" b-vjq5qtjinn></span><span class=\"np-mv-line\" style=\"--w:52%\" b-vjq5qtjinn></span><span class=\"np-mv-line\" style=\"--w:64%\" b-vjq5qtjinn></span><span class=\"np-mv-line\" style=\"--w:38%\" b-vjq5qtjinn></span><span class=\"np-mv-line\" style=\"--w:58%\" b-vjq5qtjinn></span></div>\n                                ");

        Open(builder, 359, "div", "np-mv-chat");
        builder.AddMarkupContent(362, "<b b-vjq5qtjinn>Claude Code</b>\n                                    <span class=\"np-mv-line is-reply\" b-vjq5qtjinn></span>\n                                    <span class=\"np-mv-line is-reply is-short\" b-vjq5qtjinn></span>\n                                    ");
        Open(builder, 363, "div", "np-mv-ask-box");
        builder.OpenElement(366, "span");
        builder.AddAttribute(367, "class", "np-mv-typed is-prompt");
        builder.AddAttribute(368, "dir", "auto");
        builder.AddAttribute(369, Scope);
        builder.AddContent(370, Text("NewProjectFilmPrompt"));
        builder.CloseElement();
        builder.AddMarkupContent(371, "<span class=\"np-mv-caret\" b-vjq5qtjinn></span>");
        builder.AddMarkupContent(372, "<span class=\"np-mv-send\" b-vjq5qtjinn>↑</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the counter as index + 1 over the list length, so the first of eleven Windows scenes
    /// reads 1 / 11, followed by the caption for the current key and three controls. The previous
    /// and next icons swap under IsRtl, and the middle button shows Play while paused and Pause
    /// while playing.
    /// </summary>
    private void RenderBar(RenderTreeBuilder builder)
    {
        Open(builder, 374, "div", "np-mv-bar");

        Open(builder, 377, "span", "np-mv-count");
        builder.AddContent(380, index + 1);
        builder.AddContent(381, " / ");
        builder.AddContent(382, Scenes.Length);
        builder.CloseElement();
        builder.AddMarkupContent(383, "\n        ");

        Open(builder, 384, "span", "np-mv-caption");
        builder.AddContent(387, Caption(Current.Key));
        builder.CloseElement();
        builder.AddMarkupContent(388, "\n        ");

        Open(builder, 389, "span", "np-mv-controls");
        var previous = Text("NewProjectFilmPrevious");
        // The lambda reads index when clicked, so it steps from whichever scene is showing at that
        // moment.
        RenderControl(builder, 392, IsRtl ? "ChevronRight" : "ChevronLeft", previous, () => GoTo(index - 1));
        builder.AddMarkupContent(399, "\n            ");
        var playOrPause = isPaused ? Text("NewProjectFilmPlay") : Text("NewProjectFilmPause");
        RenderControl(builder, 400, isPaused ? "Play" : "Pause", playOrPause, TogglePause);
        builder.AddMarkupContent(407, "\n            ");
        var next = Text("NewProjectFilmNext");
        RenderControl(builder, 408, IsRtl ? "ChevronLeft" : "ChevronRight", next, () => GoTo(index + 1));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Adds a small text-style BitButton whose tooltip and accessible label are the same text. It
    /// uses sequence through sequence + 6, so callers step by seven, with separators at 399 and
    /// 407. The callback's receiver is this component, so it refreshes after GoTo or TogglePause
    /// without calling StateHasChanged itself.
    /// </summary>
    private void RenderControl(RenderTreeBuilder builder, int sequence, string iconName, string title, Action onClick)
    {
        builder.OpenComponent<BitButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Variant", (BitVariant?)BitVariant.Text);
        builder.AddComponentParameter(sequence + 2, "Size", (BitSize?)BitSize.Small);
        builder.AddComponentParameter(sequence + 3, "IconName", iconName);
        builder.AddComponentParameter(sequence + 4, "Title", title);
        builder.AddComponentParameter(sequence + 5, "AriaLabel", title);
        builder.AddComponentParameter(sequence + 6, "OnClick", EventCallback.Factory.Create<bool>(this, onClick));
        builder.CloseComponent();
    }

    /// <summary>
    /// Milliseconds is how long the loop keeps the scene before advancing.
    /// </summary>
    private sealed record Scene(string Key, int Milliseconds);
}
