/*
 * Configures and starts the web host: Serilog is built first and attached to the host, then
 * dashboard settings, the HTTP client factory, the scoped notifier and controllers are registered,
 * and the pipeline runs callback logging before HTTPS redirection and routing. Events whose
 * LogType property is "Callback" are split from the rest: they go to daily compact JSON files kept
 * for 180 days, all other events go to daily text files kept for 30, and every event also goes to
 * the console.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Filters;
using ZalreRix.Middleweres;
using ZalreRix.Options;
using ZalreRix.Services;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Information is the floor, but Microsoft and System categories are raised to Warning so
        // framework chatter stays out of both files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Logger(lc => lc
                .Filter.ByIncludingOnly(Matching.WithProperty<string>("LogType", v => v == "Callback"))
                .WriteTo.File(
                    new Serilog.Formatting.Compact.CompactJsonFormatter(),
                    "logs/callbacks/callback-.log",
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 180))
            .WriteTo.Logger(lc => lc
                .Filter.ByExcluding(Matching.WithProperty<string>("LogType", v => v == "Callback"))
                .WriteTo.File("logs/app/app-.log",
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 30))
            .CreateLogger();

        // UseSerilog with no arguments picks up the static Log.Logger, so that logger must be
        // assigned above before the host is built.
        builder.Host.UseSerilog();

        // Bind the dynamic, appsettings-driven dashboard receiver list
        builder.Services.Configure<DashboardOptions>(
            builder.Configuration.GetSection("DashboardSettings"));
        builder.Services.AddHttpClient(); // creates and pools named clients per dashboard
        builder.Services.AddScoped<IDashboardNotifier, DashboardNotifier>();

        // Add services to the container.

        builder.Services.AddControllers();
        // Learn more about configuring Swagger/OpenAPI at https://aka.ms/aspnetcore/swashbuckle
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        var app = builder.Build();

        // Configure the HTTP request pipeline.
        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        // Placed first so the body is captured and the LogType property pushed before redirection
        // or controllers run; a request that is later redirected is still logged.
        app.UseMiddleware<CallbackLoggingMiddleware>();
        app.UseHttpsRedirection();

        app.UseAuthorization();


        app.MapControllers();

        app.Run();
    }
}
