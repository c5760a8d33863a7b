/*
 * Turns each call on a server controller interface into an HTTP request and reads the reply back.
 * Create builds a DispatchProxy for the interface and sets its client, controller name and type;
 * every call then runs through Invoke. Invoke sorts the arguments into a cancellation token, query
 * values or a JSON body, and picks GET or POST. It then hands the request to Send, or to a
 * SendAndRead<T> made for the result type. WithQuery and WithQueryIf give a new proxy with added
 * query pairs and leave the source proxy as it was.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using Bit.Fabric.Shared;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// One HTTP proxy for every controller interface of the server (<see cref="IAppController"/>): a
/// call of IProjectsController.GetProject(id, ct) becomes POST api/v1/Projects/GetProject?id=...;
/// a method marked [HttpGet] sends GET. A parameter of a class type (other than string) is the JSON
/// body, the rest go in the query string; the answer is read as JSON into the method's Task&lt;T&gt;.
/// </summary>
public class AppControllerProxy : DispatchProxy
{
    /// <summary>
    /// Holds SendAndRead closed over each result type, so MakeGenericMethod runs once per type; the
    /// dictionary is static and shared by every proxy.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, MethodInfo> sendMethods = new();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options write
    /// request bodies and read answers.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);

    private HttpClient httpClient = default!;
    private string controllerName = default!;
    private Type controllerType = default!;
    /// <summary>
    /// Pairs appended to every call's query string; empty unless the proxy came from WithQuery.
    /// </summary>
    private (string Key, string? Value)[] extraQuery = [];

    public static object Create(Type controllerType, HttpClient httpClient)
    {
        // The proxy is created with no arguments, so its state is set here, after creation, before
        // anyone can call it.
        var proxy = (AppControllerProxy)DispatchProxy.Create(controllerType, typeof(AppControllerProxy));
        proxy.httpClient = httpClient;
        proxy.controllerName = ControllerNameOf(controllerType);
        proxy.controllerType = controllerType;
        return proxy;
    }

    /// <summary>
    /// A proxy of the same controller whose calls carry one more query parameter.
    /// </summary>
    public object WithQuery(string key, string? value)
    {
        var copy = (AppControllerProxy)Create(controllerType, httpClient);
        // A new array, so the source proxy keeps its own pairs;
        // proxy.WithQuery("a","1").WithQuery("b","2") sends both a=1 and b=2.
        copy.extraQuery = [.. extraQuery, (key, value)];
        return copy;
    }

    /// <summary>
    /// IProjectsController → Projects.
    /// </summary>
    public static string ControllerNameOf(Type controllerType)
    {
        var name = controllerType.Name;
        // "IProjectsController" loses the leading I, then the "Controller" suffix, leaving
        // "Projects".
        if (name.StartsWith('I')) name = name[1..];
        if (name.EndsWith("Controller", StringComparison.Ordinal)) name = name[..^"Controller".Length];
        return name;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var method = targetMethod!;
        // Treats a missing argument array as empty, so the loop below sees no arguments.
        args ??= [];

        var cancellationToken = CancellationToken.None;
        object? body = null;
        // An empty collection whose ToString writes URL-encoded "key=value" pairs joined by '&'.
        var query = HttpUtility.ParseQueryString(string.Empty);
        var parameters = method.GetParameters();

        for (var i = 0; i < parameters.Length; i++)
        {
            var parameterType = parameters[i].ParameterType;
            // Tested on the value first: a CancellationToken is not simple, so otherwise it would
            // become the body.
            if (args[i] is CancellationToken token)
            {
                cancellationToken = token;
            }
            else if (IsSimple(parameterType))
            {
                // A null simple argument is left out of the query rather than sent empty.
                if (args[i] is { } value)
                {
                    // Invariant formatting keeps values the same whatever the user's culture; 1.5
                    // is sent as "1.5", not "1,5".
                    query[parameters[i].Name] = value is IFormattable formattable ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value.ToString();
                }
            }
            else
            {
                // Any other type is the body; with more than one such parameter, the last one
                // wins.
                body = args[i];
            }
        }

        foreach (var (key, value) in extraQuery)
        {
            // Set after the method's own parameters, so an extra pair replaces a parameter of the
            // same name.
            query[key] = value;
        }

        // Compares the attribute by type name, so any attribute class named HttpGetAttribute
        // counts.
        var isGet = method.GetCustomAttributes(true).Any(a => a.GetType().Name is "HttpGetAttribute");
        // GetProject(5) on IProjectsController gives "api/v1/Projects/GetProject?id=5", relative
        // to the client's base address.
        var url = $"api/v1/{controllerName}/{method.Name}" + (query.Count > 0 ? "?" + query : string.Empty);

        var request = new HttpRequestMessage(isGet ? HttpMethod.Get : HttpMethod.Post, url);
        // A POST always gets a JSON body, the text null when the method has no body parameter.
        if (isGet is false)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
        }

        var returnType = method.ReturnType;
        if (returnType == typeof(Task) || returnType == typeof(ValueTask) || returnType == typeof(void))
        {
            var task = Send(request, cancellationToken);
            // For void the request still goes out, but the caller gets nothing to wait on.
            return returnType == typeof(ValueTask) ? new ValueTask(task) : returnType == typeof(void) ? null : task;
        }

        var isValueTask = returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(ValueTask<>);
        // For Task<T> or ValueTask<T>, T is the one generic argument.
        var resultType = returnType.GetGenericArguments()[0];
        var send = sendMethods.GetOrAdd(resultType, type => typeof(AppControllerProxy).GetMethod(nameof(SendAndRead), BindingFlags.NonPublic | BindingFlags.Instance)!.MakeGenericMethod(type));
        var result = send.Invoke(this, [request, cancellationToken])!;
        // ValueTask<T> is built around the Task<T> through its constructor.
        return isValueTask ? Activator.CreateInstance(returnType, result) : result;
    }

    private async Task Send(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var _ = request;
        using var response = await httpClient.SendAsync(request, cancellationToken);
        // Any status outside 2xx throws here; nothing is read.
        response.EnsureSuccessStatusCode();
    }

    private async Task<T?> SendAndRead<T>(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var _ = request;
        using var response = await httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        // 204 and an empty body both give default(T) (null for reference types).
        if (response.StatusCode is HttpStatusCode.NoContent)
            return default;

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrEmpty(content))
            return default;

        // A plain text answer of a string method is not JSON.
        if (typeof(T) == typeof(string) && content.StartsWith('"') is false)
            return (T)(object)content;

        return JsonSerializer.Deserialize<T>(content, JsonOptions);
    }

    private static bool IsSimple(Type type)
    {
        // int? is judged as int, so nullable simple values also go to the query.
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(decimal)
            || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(DateOnly) || type == typeof(TimeSpan);
    }
}

public static class AppControllerProxyServiceCollectionExtensions
{
    /// <summary>
    /// The controller with one more query parameter on its calls, when the condition holds.
    /// </summary>
    public static TController WithQueryIf<TController>(this TController controller, bool condition, string key, object? value)
        where TController : IAppController
    {
        // Returns the controller unchanged when the condition is false or it is not this proxy.
        if (condition is false || controller is not AppControllerProxy proxy)
            return controller;

        return (TController)proxy.WithQuery(key, value?.ToString());
    }
}
