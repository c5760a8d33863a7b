/*
 * Plays a looping slideshow of scenes, each drawn inside a device frame such as a phone, tablet,
 * browser, laptop, desktop, editor or plain display, with a caption, a pause button, one dot
 * button per scene and a replay button. After the first render, a background loop ticks every 100
 * ms and adds to the time spent on the current scene. Once that time reaches the scene's length,
 * the loop moves to the next scene, wrapping to the first, and asks for a re-render. The loop, the
 * dots, replay and pause all share the index, elapsed and isPaused fields, and rendering reads the
 * scene through Current. The Logo fragment is cascaded to everything inside.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Fabric.Client.Films.Components;

public class AppHomeFilm : FilmComponentBase
{
    /// <summary>The film's own clock.</summary>
    private const int TickMilliseconds = 100;

    /// <summary>
    /// Position of the scene being shown; Play and GoTo keep it within 0..Scenes.Length-1 with a
    /// modulo.
    /// </summary>
    private int index;
    /// <summary>
    /// Milliseconds counted on the current scene; it is reset to 0 on every scene change so the new
    /// scene gets its full length.
    /// </summary>
    private int elapsed;
    /// <summary>
    /// While true the loop keeps ticking but stops counting, so playing again resumes partway
    /// through the same scene.
    /// </summary>
    private bool isPaused;

    /// <summary>The heading shown above the film.</summary>
    [Parameter] [EditorRequired] public string Title { get; set; } = null!;

    /// <summary>The scenes, in the order they are played.</summary>
    [Parameter] [EditorRequired] public AppHomeFilmScene[] Scenes { get; set; } = null!;

    /// <summary>Fired when the close button is used.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>The product's own mark, cascaded to everything inside the film under the name "Logo".</summary>
    [Parameter] public RenderFragment<string>? Logo { get; set; }

    /// <summary>
    /// Math.Min only caps the top, so an index past the end shows the last scene; Scenes must not
    /// be empty, since a length of 0 gives index -1 and the lookup throws.
    /// </summary>
    private AppHomeFilmScene Current => Scenes[Math.Min(index, Scenes.Length - 1)];

    /// <summary>Whether any scene is shown held up — a phone or tablet.</summary>
    private bool IsTall => Scenes.Any(s => s.Device is AppHomeDevice.Phone or AppHomeDevice.Tablet);

    /// <summary>Whether the scenes show both a tablet and a phone.</summary>
    private bool HasTablet => Scenes.Any(s => s.Device == AppHomeDevice.Tablet) && Scenes.Any(s => s.Device == AppHomeDevice.Phone);

    // The overlays rest over the whole display; everything else is laid out inside the screen.
    private AppHomeFilmPart[] Flow => Current.Parts.Where(p => p is not AppHomeFilmOverlay).ToArray();
    /// <summary>
    /// Flow and Overlays split the current scene's parts so each part goes to exactly one of the
    /// two AppHomeFilmParts instances; both arrays are rebuilt on every read.
    /// </summary>
    private AppHomeFilmPart[] Overlays => Current.Parts.Where(p => p is AppHomeFilmOverlay).ToArray();

    /// <summary>How long a scene is to be watched: its own length, or enough that the last moment has finished.</summary>
    private static int LengthOf(AppHomeFilmScene scene)
    {
        // A positive Milliseconds is taken as-is; zero or negative means the length is worked out
        // from the caption and the parts.
        if (scene.Milliseconds > 0) return scene.Milliseconds;
        // Ends is multiplied by 1000 below, so it is in seconds, and DefaultIfEmpty makes a scene
        // with no parts count as 0. For example, a 40-character caption whose last part ends at
        // 2.5 gives max(2800, max(1600+1520, 2500+1800)) = 4300 ms; an empty caption with no parts
        // gives max(1600, 1800) and then the 2800 floor.
        var lastMoment = scene.Parts.Select(p => p.Ends).DefaultIfEmpty().Max();
        // However quick the animating is, the rest grows with the caption
        // and always ends a little after the last moment has.
        return Math.Max(2800, Math.Max(1600 + scene.Caption.Length * 38, (int)(lastMoment * 1000) + 1800));
    }

    /// <summary>
    /// The loop is started only on the first render, so one clock runs per component instance
    /// however often it re-renders.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (firstRender)
        {
            // Not awaited, so the render pipeline carries on while the loop runs in the background
            // until the token is cancelled.
            _ = Play(CurrentCancellationToken);
        }
    }

    private async Task Play(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Task.Delay throws OperationCanceledException when the token is cancelled
                // mid-wait, which ends the loop through the catch below.
                await Task.Delay(TickMilliseconds, cancellationToken);

                // While paused, ticks pass without adding time and no render is requested.
                if (isPaused) continue;

                elapsed += TickMilliseconds;
                // LengthOf is recomputed each tick, and time only grows in 100 ms steps, so a 3120
                // ms scene actually changes at 3200 ms.
                if (elapsed < LengthOf(Current)) continue;

                elapsed = 0;
                // Wraps after the last scene: with 5 scenes, index 4 goes to 0.
                index = (index + 1) % Scenes.Length;
                // Only scene changes trigger a render from the loop; ticks that just add time
                // don't touch the markup.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
            // the clock stops with the page
        }
    }

    /// <summary>
    /// Adding Scenes.Length before the modulo lets a step back from the first scene land on the
    /// last: with 5 scenes, GoTo(-1) gives (−1+5)%5 = 4. Values below -Scenes.Length would still
    /// come out negative. The pause state is left as it is, and the re-render comes from the
    /// click's event callback.
    /// </summary>
    private void GoTo(int scene)
    {
        index = (scene + Scenes.Length) % Scenes.Length;
        elapsed = 0;
    }

    /// <summary>
    /// Going back to the first scene and clearing the pause restarts the film from the beginning in
    /// a playing state.
    /// </summary>
    private void Replay()
    {
        GoTo(0);
        isPaused = false;
    }

    /// <summary>
    /// The re-render that follows the click swaps the button's icon, title and aria label.
    /// </summary>
    private void TogglePause() => isPaused = !isPaused;

    /// <summary>
    /// Every element has a fixed sequence number, and the conditional branches use distinct numbers
    /// so the diff can match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The lowercased device name forms the frame's class suffix, e.g. Phone becomes
        // "is-phone".
        var scene = Current;
        var device = scene.Device.ToString().ToLowerInvariant();
        __builder.OpenComponent<CascadingValue<RenderFragment<string>?>>(0);
        __builder.AddComponentParameter(1, "Value", Logo);
        __builder.AddComponentParameter(2, "Name", "Logo");
        // IsFixed means descendants don't track this cascade for changes, so a Logo supplied later
        // is not pushed down to components that already received one.
        __builder.AddComponentParameter(3, "IsFixed", true);
        __builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(5, "figure");
            __builder2.AddAttribute(6, "class", "ah-film");
            __builder2.AddMarkupContent(7, "<link rel=\"stylesheet\" href=\"_content/Bit.Fabric.Client.Films/film.css\">");
            __builder2.OpenElement(8, "div");
            __builder2.AddAttribute(9, "class", "ah-film-head");
            __builder2.OpenComponent<Bit.BlazorUI.BitText>(11);
            __builder2.AddComponentParameter(12, "Typography", (Bit.BlazorUI.BitTypography?)Bit.BlazorUI.BitTypography.H6);
            __builder2.AddComponentParameter(13, "Element", "h2");
            __builder2.AddComponentParameter(14, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddContent(15, Title); }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(16, "\n        ");
            __builder2.OpenComponent<Bit.BlazorUI.BitButton>(17);
            __builder2.AddComponentParameter(18, "Variant", (Bit.BlazorUI.BitVariant?)Bit.BlazorUI.BitVariant.Text);
            __builder2.AddComponentParameter(19, "Size", (Bit.BlazorUI.BitSize?)Bit.BlazorUI.BitSize.Small);
            __builder2.AddComponentParameter(20, "IconName", "ChromeClose");
            __builder2.AddComponentParameter(21, "Title", (string)Localizer["Close"]);
            __builder2.AddComponentParameter(22, "AriaLabel", (string)Localizer["Close"]);
            // The close button just forwards its click to OnClose.
            __builder2.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<bool>(this, OnClose));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(24, "\n\n    ");
            __builder2.OpenElement(25, "div");
            // Null halves concatenate as empty strings, so a set with phones but no tablet gives
            // "ah-stage is-tall " and a set with both gives "ah-stage is-tall has-tablet".
            // HasTablet needs both a tablet and a phone.
            __builder2.AddAttribute(26, "class", "ah-stage " + (IsTall ? "is-tall" : null) + " " + (HasTablet ? "has-tablet" : null));
            // The stage is hidden from assistive technology; its meaning reaches them through the
            // live caption instead.
            __builder2.AddAttribute(27, "aria-hidden", "true");
            if (scene.Person is { } person)
            {
                __builder2.OpenElement(29, "span");
                __builder2.AddAttribute(30, "class", "ah-person");
                // Keying on the person makes a change of person replace the badge element rather
                // than patch the old one.
                __builder2.SetKey(person);
                __builder2.OpenElement(32, "span");
                __builder2.AddAttribute(33, "class", "ah-person-face");
                __builder2.OpenComponent<AppHomeFace>(35);
                __builder2.AddComponentParameter(36, "Person", person);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.OpenElement(37, "b");
                __builder2.AddContent(39, person);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.OpenElement(40, "div");
            // An unrestyled scene leaves a trailing space in the class, which has no effect.
            __builder2.AddAttribute(41, "class", "ah-device is-" + (device) + " " + (scene.Restyled ? "is-restyled" : null));
            __builder2.AddAttribute(42, "dir", scene.Rtl ? "rtl" : "ltr");
            // Keying on index makes every scene change build a fresh device element and subtree
            // instead of updating the previous scene's markup in place.
            __builder2.SetKey(index);
            // Every case puts Flow inside an ah-screen element and Overlays after it inside the
            // same ah-display, so overlays cover the whole display. Kiosk and any other device
            // fall to the default frame.
            switch (scene.Device)
            {
                case AppHomeDevice.Phone:
                case AppHomeDevice.Tablet:
                    __builder2.OpenElement(44, "div");
                    __builder2.AddAttribute(45, "class", "ah-display");
                    // Only phones get the notch; tablets share the rest of this branch.
                    if (scene.Device == AppHomeDevice.Phone)
                    {
                        __builder2.AddMarkupContent(47, "<span class=\"ah-notch\"></span>");
                    }
                    // On phones and tablets the address is drawn inside the display with its own
                    // class, unlike the browser bar below.
                    if (scene.Url is not null)
                    {
                        __builder2.OpenElement(48, "span");
                        __builder2.AddAttribute(49, "class", "ah-phone-url");
                        __builder2.AddContent(51, scene.Url);
                        __builder2.CloseElement();
                    }
                    __builder2.OpenElement(52, "div");
                    __builder2.AddAttribute(53, "class", "ah-screen");
                    __builder2.OpenComponent<AppHomeFilmParts>(55);
                    __builder2.AddComponentParameter(56, "Parts", Flow);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(57, "\n                        ");
                    __builder2.OpenComponent<AppHomeFilmParts>(58);
                    __builder2.AddComponentParameter(59, "Parts", Overlays);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    break;

                case AppHomeDevice.Browser:
                case AppHomeDevice.Laptop:
                    // Browser and laptop draw a title bar with three dots and an optional address
                    // above the display.
                    __builder2.OpenElement(60, "div");
                    __builder2.AddAttribute(61, "class", "ah-bar");
                    __builder2.AddMarkupContent(63, "<i></i><i></i><i></i>");
                    if (scene.Url is not null)
                    {
                        __builder2.OpenElement(64, "span");
                        __builder2.AddAttribute(65, "class", "ah-url");
                        __builder2.AddContent(67, scene.Url);
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(68, "\n                    ");
                    __builder2.OpenElement(69, "div");
                    __builder2.AddAttribute(70, "class", "ah-display");
                    __builder2.OpenElement(72, "div");
                    __builder2.AddAttribute(73, "class", "ah-screen");
                    __builder2.OpenComponent<AppHomeFilmParts>(75);
                    __builder2.AddComponentParameter(76, "Parts", Flow);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(77, "\n                        ");
                    __builder2.OpenComponent<AppHomeFilmParts>(78);
                    __builder2.AddComponentParameter(79, "Parts", Overlays);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    break;

                case AppHomeDevice.Desktop:
                    // On a desktop the screen sits inside a window on a wallpaper display, while
                    // the overlays are placed outside the window, over the wallpaper and taskbar.
                    __builder2.OpenElement(80, "div");
                    __builder2.AddAttribute(81, "class", "ah-display is-wallpaper");
                    __builder2.OpenElement(83, "div");
                    __builder2.AddAttribute(84, "class", "ah-window");
                    __builder2.OpenElement(86, "div");
                    __builder2.AddAttribute(87, "class", "ah-window-bar");
                    __builder2.OpenElement(89, "span");
                    __builder2.AddContent(91, (string)Localizer["AppHomeYourApp"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(92, "<i></i><i></i><i></i>");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(93, "\n                            ");
                    __builder2.OpenElement(94, "div");
                    __builder2.AddAttribute(95, "class", "ah-screen");
                    __builder2.OpenComponent<AppHomeFilmParts>(97);
                    __builder2.AddComponentParameter(98, "Parts", Flow);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(99, "\n                        ");
                    __builder2.AddMarkupContent(100, "<div class=\"ah-taskbar\"><i class=\"is-start\"></i><i class=\"is-open\"></i><i></i><i></i></div>\n                        ");
                    __builder2.OpenComponent<AppHomeFilmParts>(101);
                    __builder2.AddComponentParameter(102, "Parts", Overlays);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    break;

                case AppHomeDevice.Editor:
                    // The editor chrome is fixed placeholder markup; only the chat pane holds the
                    // scene's Flow parts.
                    __builder2.AddMarkupContent(103, "<div class=\"ah-bar\"><i></i><i></i><i></i><span class=\"ah-editor-title\">your-app</span></div>\n                    ");
                    __builder2.OpenElement(104, "div");
                    __builder2.AddAttribute(105, "class", "ah-display ah-editor");
                    __builder2.AddMarkupContent(107, "<span class=\"ah-editor-activity\"><i class=\"is-on\"></i><i></i><i></i><i></i></span>\n                        ");
                    __builder2.AddMarkupContent(108, "<span class=\"ah-editor-files\"><i style=\"--w:70%\"></i><i style=\"--w:55%;--x:1\"></i><i class=\"is-on\" style=\"--w:65%;--x:1\"></i><i style=\"--w:50%;--x:1\"></i><i style=\"--w:60%\"></i><i style=\"--w:45%;--x:1\"></i></span>\n                        ");
                    __builder2.AddMarkupContent(109, "<span class=\"ah-editor-code\"><i style=\"--w:40%\"></i><i class=\"is-key\" style=\"--w:62%;--x:1\"></i><i style=\"--w:48%;--x:2\"></i><i class=\"is-text\" style=\"--w:70%;--x:2\"></i>\n                            <i style=\"--w:30%;--x:1\"></i><i class=\"is-key\" style=\"--w:55%\"></i><i class=\"is-text\" style=\"--w:66%;--x:1\"></i><i style=\"--w:44%;--x:2\"></i></span>\n                        ");
                    __builder2.OpenElement(110, "div");
                    __builder2.AddAttribute(111, "class", "ah-editor-chat");
                    __builder2.OpenElement(113, "span");
                    __builder2.AddAttribute(114, "class", "ah-editor-chat-title");
                    __builder2.AddContent(116, (string)Localizer["AppHomeChat"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(117, "\n                            ");
                    __builder2.OpenElement(118, "div");
                    __builder2.AddAttribute(119, "class", "ah-screen");
                    __builder2.OpenComponent<AppHomeFilmParts>(121);
                    __builder2.AddComponentParameter(122, "Parts", Flow);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(123, "\n                        ");
                    __builder2.OpenComponent<AppHomeFilmParts>(124);
                    __builder2.AddComponentParameter(125, "Parts", Overlays);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    break;

                default:
                    __builder2.OpenElement(126, "div");
                    __builder2.AddAttribute(127, "class", "ah-display");
                    __builder2.OpenElement(129, "div");
                    __builder2.AddAttribute(130, "class", "ah-screen");
                    __builder2.OpenComponent<AppHomeFilmParts>(132);
                    __builder2.AddComponentParameter(133, "Parts", Flow);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(134, "\n                        ");
                    __builder2.OpenComponent<AppHomeFilmParts>(135);
                    __builder2.AddComponentParameter(136, "Parts", Overlays);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    break;
            }
            __builder2.CloseElement();
            // The stand and the laptop base are drawn after the device element, inside the stage,
            // so they sit outside the keyed device subtree.
            if (scene.Device == AppHomeDevice.Desktop || scene.Device == AppHomeDevice.Kiosk)
            {
                __builder2.AddMarkupContent(137, "<span class=\"ah-stand\"></span>");
            }
            else if (scene.Device == AppHomeDevice.Laptop)
            {
                __builder2.AddMarkupContent(138, "<span class=\"ah-base\"></span>");
            }
            // The device label is optional and is shown below the frame only when the scene sets
            // one.
            if (scene.Label is not null)
            {
                __builder2.OpenElement(139, "span");
                __builder2.AddAttribute(140, "class", "ah-device-label");
                __builder2.AddContent(142, scene.Label);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(143, "\n\n    ");
            __builder2.OpenElement(144, "figcaption");
            __builder2.AddAttribute(145, "class", "ah-film-caption");
            // A polite live region lets screen readers read each new caption after the current
            // speech finishes.
            __builder2.AddAttribute(146, "aria-live", "polite");
            __builder2.AddContent(148, scene.Caption);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(149, "\n\n    ");
            __builder2.OpenElement(150, "div");
            __builder2.AddAttribute(151, "class", "ah-player");
            __builder2.OpenComponent<Bit.BlazorUI.BitButton>(153);
            __builder2.AddComponentParameter(154, "Variant", (Bit.BlazorUI.BitVariant?)Bit.BlazorUI.BitVariant.Text);
            __builder2.AddComponentParameter(155, "Size", (Bit.BlazorUI.BitSize?)Bit.BlazorUI.BitSize.Small);
            // The icon and both labels follow isPaused, so the button always offers the opposite
            // of the current state.
            __builder2.AddComponentParameter(156, "IconName", isPaused ? "Play" : "Pause");
            __builder2.AddComponentParameter(157, "AriaLabel", isPaused ? (string)Localizer["NewProjectFilmPlay"] : (string)Localizer["NewProjectFilmPause"]);
            __builder2.AddComponentParameter(158, "Title", isPaused ? (string)Localizer["NewProjectFilmPlay"] : (string)Localizer["NewProjectFilmPause"]);
            __builder2.AddComponentParameter(159, "OnClick", EventCallback.Factory.Create<bool>(this, TogglePause));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(160, "\n        ");
            __builder2.OpenElement(161, "ol");
            __builder2.AddAttribute(162, "class", "ah-dots");
            // One dot per scene; the current one gets a class and aria-current, and the others get
            // null, which leaves the attribute out.
            for (var s = 0; s < Scenes.Length; s++)
            {
                // Each handler needs its own copy; a lambda over s would see its final value,
                // Scenes.Length, and GoTo would turn that into scene 0 for every dot.
                var at = s;
                __builder2.OpenElement(164, "li");
                __builder2.OpenElement(166, "button");
                __builder2.AddAttribute(167, "type", "button");
                __builder2.AddAttribute(168, "class", at == index ? "is-current" : null);
                // Scenes are numbered from 1 for people, so the first dot is announced as scene 1.
                __builder2.AddAttribute(169, "aria-label", (string)Localizer["AppHomeScene", at + 1]);
                __builder2.AddAttribute(170, "aria-current", at == index ? "step" : null);
                // Clicking a dot jumps straight to that scene with its time reset; the event
                // callback then re-renders.
                __builder2.AddAttribute<MouseEventArgs>(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { GoTo(at); }));
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(173, "\n        ");
            __builder2.OpenComponent<Bit.BlazorUI.BitButton>(174);
            __builder2.AddComponentParameter(175, "Variant", (Bit.BlazorUI.BitVariant?)Bit.BlazorUI.BitVariant.Text);
            __builder2.AddComponentParameter(176, "Size", (Bit.BlazorUI.BitSize?)Bit.BlazorUI.BitSize.Small);
            __builder2.AddComponentParameter(177, "IconName", "Refresh");
            __builder2.AddComponentParameter(178, "AriaLabel", (string)Localizer["AppHomeReplay"]);
            __builder2.AddComponentParameter(179, "Title", (string)Localizer["AppHomeReplay"]);
            // Replay sends the film back to the first scene and resumes playing if it was paused.
            __builder2.AddComponentParameter(180, "OnClick", EventCallback.Factory.Create<bool>(this, Replay));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
