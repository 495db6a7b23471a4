using System.Text;
using Serilog.Context;

namespace ZalreRix.Middleweres
{
    /// <summary>
    /// Logs the raw inbound callback body as a single line tagged "renravelNotifi",
    /// so the app's log files can be grepped/shipped cleanly. Serilog already
    /// captures timestamp, machine name, etc. - no need to repeat those here.
    /// </summary>
    public class CallbackLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<CallbackLoggingMiddleware> _logger;
        private const string LogTag = "renravelNotifi";

        public CallbackLoggingMiddleware(RequestDelegate next, ILogger<CallbackLoggingMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Allow the body stream to be read more than once by downstream handlers.
            context.Request.EnableBuffering();

            string body = string.Empty;

            // ContentLength is null for chunked bodies, so those requests are logged with an empty
            // body.
            if (context.Request.ContentLength > 0)
            {
                // leaveOpen keeps the request stream usable after the reader is disposed, because
                // model binding still has to read it.
                using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, false, 4096, leaveOpen: true);
                body = await reader.ReadToEndAsync();
                context.Request.Body.Position = 0; // rewind for the controller's model binding
            }

            // LogType=Callback routes this line, and everything logged while the
            // request is handled, to the dedicated logs/callbacks/ file; every
            // other log goes to logs/app/.
            using (LogContext.PushProperty("LogType", "Callback"))
            {
                _logger.LogInformation("{Tag}: callback received {Body}", LogTag, body);
                await _next(context);
            }
        }
    }
}
