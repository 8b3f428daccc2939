/*
 * Runs a one-shot CLI command or starts the FileHub web host. In command mode, FileHub options
 * come only from environment variables, and the command's exit code is returned. In host mode,
 * options come from the full configuration. The secret stores, hub state store and HubRuntime are
 * registered as singletons, and HubRuntime also runs as a hosted service. Each request passes a
 * host allowlist check and a header check before it reaches the static files or the API.
 */
using FileHub;
using FileHub.Cli;
using FileHub.Hub;
using FileHub.Ui;
using Microsoft.Extensions.Hosting.WindowsServices;

var cliCommands = new[] { "status", "file-agents", "enroll", "secure-data-folder" };
// Only a first argument naming a CLI command runs a one-shot command; any other argument list
// starts the web host.
var commandMode = args.Length > 0 && cliCommands.Contains(args[0]);

if (commandMode)
{
    // Command mode builds no web host, so environment variables alone configure it, with keys such
    // as FileHub__DataDir mapping into the FileHub section.
    var serviceConfiguration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
    var serviceOptions = serviceConfiguration.GetSection("FileHub").Get<FileHubOptions>() ?? new FileHubOptions();
    // Every CLI command other than enroll and secure-data-folder goes to StatusCli, which receives
    // the command name.
    return args[0] switch
    {
        "enroll" => EnrollCli.Run(args[1..], serviceOptions, Console.Out),
        "secure-data-folder" => SecureDataFolderCli.Run(serviceOptions, Console.Out),
        _ => await StatusCli.RunAsync(args[0], serviceOptions, Console.Out),
    };
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null,
});
builder.Host.UseWindowsService(service => service.ServiceName = "OblatecFileHub");

var machineOptions = builder.Configuration.GetSection("FileHub").Get<FileHubOptions>() ?? new FileHubOptions();
builder.WebHost.UseUrls(machineOptions.UiUrl);

var redactor = new SecretRedactor();
builder.Logging.ClearProviders();
builder.Logging.AddConsole(console => console.FormatterName = RedactingConsoleFormatter.FormatterName);
builder.Logging.AddConsoleFormatter<RedactingConsoleFormatter,
    Microsoft.Extensions.Logging.Console.ConsoleFormatterOptions>();

var persistentSecrets = SecretStores.CreatePersistent(machineOptions.DataDir, redactor);
builder.Services.AddSingleton(machineOptions);
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton(redactor);
builder.Services.AddSingleton<ISecretStore>(new EnvironmentVariableSecretStore(persistentSecrets, redactor));
builder.Services.AddSingleton(new HubStateStore(Path.Combine(machineOptions.DataDir, "hub.json")));
builder.Services.AddSingleton<HubRuntime>();
// HubRuntime is taken from the container, so the hosted service and anything that injects
// HubRuntime share one instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<HubRuntime>());

var app = builder.Build();

var hubName = FileHub.Oblatec.HubIdentity.Resolve();
var allowedUiHosts = UiHostAllowlist.Build(machineOptions.UiUrl, hubName, machineOptions.AllowedHosts);
app.Use(async (context, next) =>
{
    if (!allowedUiHosts.Contains(context.Request.Host.Host))
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        await context.Response.WriteAsync("Unknown host.");
        return;
    }
    await next();
});

app.Use(async (context, next) =>
{
    var method = context.Request.Method;
    // Any method other than GET or HEAD must carry X-Requested-With; only the header's presence is
    // checked, not its value.
    if (method != HttpMethods.Get && method != HttpMethods.Head &&
        !context.Request.Headers.ContainsKey("X-Requested-With"))
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        await context.Response.WriteAsJsonAsync(new { error = "Missing X-Requested-With header." });
        return;
    }
    await next();
});

app.UseDefaultFiles();
app.UseStaticFiles();
app.MapFileHubApi();
// Run blocks until the host shuts down, and the process then exits with 0.
app.Run();
return 0;
