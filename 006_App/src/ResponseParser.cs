/*
 * Parses HTTP responses into T and records the outcome of a call. The static parserFactory turns a
 * response into a T, while the instance members are independent settable slots for status code,
 * failure flag, WebException and result, with nothing keeping them consistent.
 */
using System;
using System.IO;
using System.Net;
using App.Http;
using Calmedor.Common;
using Calmedor.Common.Logging;
using ResourceLoader;

internal class ResponseParser<T> : IHttpStatusProvider
{
    /// <summary>
    /// The logger is obtained through loggerFunc only on the warning or error path. A missing
    /// stream, a thrown exception and a JSON null all yield default(T), so callers cannot tell them
    /// apart by the return value.
    /// </summary>
    public static readonly Func<HttpWebResponse, Func<ILogger>, T> parserFactory = (response, loggerFunc) =>
    {
        try
        {
            Stream stream = WebResponseExtensions.GetResponseStreamSafe(response);
            if (stream == null)
            {
                loggerFunc().Warn(StringResources.GetString(33836));
                return default(T);
            }

            return JsonHelper.DeserializeFromStream<T>(stream, true, null);
        }
        catch (Exception ex)
        {
            loggerFunc().Error(StringResources.GetString(33884), ex);
            return default(T);
        }
    };

    private HttpStatusCode? _status_code;
    private bool _is_failed;
    private WebException _web_exception;
    private T _result;

    public HttpStatusCode? GetStatusCode() => _status_code;

    public void SetStatusCode(HttpStatusCode? value)
    {
        _status_code = value;
    }

    /// <summary>
    /// Returns the failure flag set through SetIsFailed.
    /// </summary>
    public bool IsFailed() => _is_failed;

    public void SetIsFailed(bool value)
    {
        _is_failed = value;
    }

    public WebException GetWebException() => _web_exception;

    public void SetWebException(WebException value)
    {
        _web_exception = value;
    }

    public T GetResult() => _result;

    public void SetResult(T value)
    {
        _result = value;
    }
}
