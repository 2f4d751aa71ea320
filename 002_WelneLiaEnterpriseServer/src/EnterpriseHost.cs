/*
 * Builds the web host for the fleet server. It registers the services, cookie sign-in, three role
 * policies and every HTTP endpoint. Requests pass through authentication, then a gate that sends
 * anonymous browsers on the dashboard pages to the login page, then static files, then the
 * minimal-API routes. Agent routes check a shared enrollment token rather than a cookie. Admin and
 * UI routes use role policies, and many of them also check a license feature flag from
 * EnterpriseLicenseService before doing any work. All services are singletons, so they hold their
 * state for the life of the process.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WelneLia.Enterprise.Contracts;
using WelneLia.Enterprise.Server.Data;
using WelneLia.Enterprise.Server.Services;

namespace WelneLia.Enterprise.Server;

/// <summary>
/// Static entry point: Build returns a configured WebApplication that the caller still has to run.
/// </summary>
public static class EnterpriseHost
{
    /// <summary>
    /// Call order matters: services are registered before builder.Build, and middleware is added
    /// before the routes are mapped. The order of the middleware is itself significant, as noted
    /// below.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        // When ENTERPRISE_CONTENTROOT is unset or whitespace, the default builder is used, so the
        // content root (and wwwroot for static files) follows the normal host default.
        var contentRoot = Environment.GetEnvironmentVariable("ENTERPRISE_CONTENTROOT");
        // These options are only used when a content root override is present. Otherwise
        // ContentRootPath would be null and they are ignored by the branch below.
        var webOptions = new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = string.IsNullOrWhiteSpace(contentRoot) ? null : contentRoot
        };

        var builder = string.IsNullOrWhiteSpace(contentRoot)
            ? WebApplication.CreateBuilder(args)
            : WebApplication.CreateBuilder(webOptions);

        // Each service is a singleton, so state such as the open fleet database and loaded
        // settings is shared across all requests and background services.
        builder.Services.AddSingleton<FleetDatabase>();
        builder.Services.AddSingleton<EnterpriseSettingsService>();
        builder.Services.AddSingleton<EnterpriseLicenseService>();
        builder.Services.AddSingleton<EnterpriseUserDirectory>();
        builder.Services.AddSingleton<EnterpriseMailService>();
        builder.Services.AddSingleton<AlertNotificationService>();
        builder.Services.AddSingleton<ThresholdAlertService>();
        builder.Services.AddSingleton<WeeklyReportSettingsService>();
        builder.Services.AddSingleton<EnterpriseSqlAdminService>();
        // Named client with a 10 second timeout. Consumers must ask IHttpClientFactory for the
        // exact name "enterprise-alerts" to get this timeout.
        builder.Services.AddHttpClient("enterprise-alerts", c => c.Timeout = TimeSpan.FromSeconds(10));
        // Registered as a hosted service only, so it runs in the background but cannot be injected
        // into endpoints.
        builder.Services.AddHostedService<OutageMonitorService>();
        // The weekly report service is registered as a singleton first, and the hosted-service
        // registration below resolves that same instance. This lets the send-now endpoint inject
        // the running service instead of getting a second copy.
        builder.Services.AddSingleton<WeeklyReportHostedService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WeeklyReportHostedService>());

        // Cookie authentication is the default scheme, so RequireAuthorization on any endpoint
        // checks this cookie.
        builder.Services
            .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                options.Cookie.Name = "sp_enterprise_session";
                options.Cookie.HttpOnly = true;
                options.Cookie.SameSite = SameSiteMode.Lax;
                // SameAsRequest marks the cookie Secure only when the login request came over
                // HTTPS, so plain HTTP deployments still get a working session.
                options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                // With sliding expiration and a 12 hour span, an active session is renewed as it
                // is used. The login handler can override the lifetime per sign-in through
                // AuthenticationProperties.
                options.SlidingExpiration = true;
                options.ExpireTimeSpan = TimeSpan.FromHours(12);
                options.LoginPath = "/login.html";
                options.AccessDeniedPath = "/login.html";
                // Replaces the default redirect. Anonymous calls under /api get a bare 401 so
                // script clients see a status code instead of the HTML login page.
                options.Events.OnRedirectToLogin = context =>
                {
                    // StartsWithSegments matches "/api" and "/api/...", but not a path such as
                    // "/apidocs".
                    if (context.Request.Path.StartsWithSegments("/api"))
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return Task.CompletedTask;
                    }

                    context.Response.Redirect(context.RedirectUri);
                    return Task.CompletedTask;
                };
                // Same split for authenticated users who lack the needed role: /api paths get 403,
                // and pages are redirected to the login page.
                options.Events.OnRedirectToAccessDenied = context =>
                {
                    if (context.Request.Path.StartsWithSegments("/api"))
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        return Task.CompletedTask;
                    }

                    context.Response.Redirect(context.RedirectUri);
                    return Task.CompletedTask;
                };
            });

        // RequireRole with several roles passes if the user has any one of them, so the policies
        // form a ladder: Administrator satisfies all three, and Viewer only ViewerPlus.
        builder.Services.AddAuthorization(options =>
        {
            options.AddPolicy("ViewerPlus", p => p.RequireRole(
                "Viewer",
                "Operator",
                "Administrator"));
            options.AddPolicy("OperatorPlus", p => p.RequireRole(
                "Operator",
                "Administrator"));
            options.AddPolicy("AdminOnly", p => p.RequireRole("Administrator"));
        });

        // After this point the service collection is frozen, and only middleware and endpoints can
        // be added.
        var app = builder.Build();

        // Resolving both singletons here constructs them when the host is built rather than on the
        // first request that needs them.
        var settings = app.Services.GetRequiredService<EnterpriseSettingsService>();
        var license = app.Services.GetRequiredService<EnterpriseLicenseService>();

        // Shared by the handlers that serialize with it explicitly: camelCase output and
        // case-insensitive reading. Results.Json calls without this argument use the framework's
        // own defaults.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        // Authentication must run before the page gate below, otherwise context.User would always
        // be anonymous there and every protected page would redirect.
        app.UseAuthentication();
        app.UseAuthorization();

        // Admin- und Dashboard-Seiten ohne Login nicht ausliefern
        app.Use(async (context, next) =>
        {
            // The gate runs before UseDefaultFiles. A request for "/" still has its original path
            // here, which is why "/" is listed alongside "/index.html".
            var path = context.Request.Path;
            // Only these exact page paths are gated. Scripts, styles, login.html and any other
            // static file are served without a session.
            var protect =
                path == "/" ||
                path.Equals("/index.html", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/device.html", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/setup.html", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/settings.html", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/tools.html", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/license.html", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/alerts.html", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/reports.html", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/users.html", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/sqladmin.html", StringComparison.OrdinalIgnoreCase);

            // Anonymous requests for a protected page get a redirect. Authenticated users of any
            // role get through, because role checks apply only to the API endpoints.
            if (protect && context.User.Identity?.IsAuthenticated != true)
            {
                context.Response.Redirect("/login.html");
                return;
            }

            await next();
        });

        // UseDefaultFiles only rewrites "/" to a default document, and UseStaticFiles then serves
        // it. It has to come first for the rewrite to take effect.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        // Endpoints are grouped by caller: agents, login and session, the admin UI, and the SQL
        // admin tool.
        MapAgentApis(app, jsonOptions);
        MapAuthApis(app, jsonOptions);
        MapAdminApis(app, jsonOptions);
        MapSqlAdminApis(app, jsonOptions);

        return app;
    }

    /// <summary>
    /// Endpoints that agents call with the enrollment token, plus the anonymous health probe.
    /// </summary>
    private static void MapAgentApis(WebApplication app, JsonSerializerOptions jsonOptions)
    {
        // No cookie policy is applied here. The only credential is the token inside the JSON body,
        // checked against the current enrollment token from settings.
        app.MapPost("/api/devices/register", (
            DeviceRegistration registration,
            FleetDatabase db,
            EnterpriseSettingsService settings,
            EnterpriseLicenseService license) =>
        {
            // The token is checked before anything else, so unauthenticated callers learn nothing
            // about missing fields or license limits.
            if (!TokenMatches(registration.EnrollmentToken, settings.GetEnrollmentToken()))
                return Results.Unauthorized();

            if (string.IsNullOrWhiteSpace(registration.DeviceId))
                return Results.BadRequest(new { error = "deviceId required" });

            // The license service decides whether this device ID may join, for example when the
            // device limit has been reached. Its refusal text is returned with status 402.
            if (!license.AllowDeviceRegistration(registration.DeviceId, out var deviceBlock))
                return Results.Json(new { error = deviceBlock }, statusCode: StatusCodes.Status402PaymentRequired);

            // If the agent sent no display name, the host name is used instead, so the fleet list
            // always has something to show.
            if (string.IsNullOrWhiteSpace(registration.DisplayName))
                registration.DisplayName = registration.HostName;

            db.RegisterDevice(registration);
            return Results.Ok(new { ok = true, deviceId = registration.DeviceId });
        });

        // Snapshot ingest reads the raw body itself instead of binding a parameter, so it can
        // authenticate from headers before parsing and can turn JSON errors into a 400 with the
        // parser's message.
        app.MapPost("/api/ingest/snapshot", async (
            HttpRequest request,
            FleetDatabase db,
            EnterpriseSettingsService settings,
            EnterpriseLicenseService license,
            AlertNotificationService alerts,
            ThresholdAlertService thresholds) =>
        {
            // Agents authenticate by header here (X-Enrollment-Token or a Bearer token), not by a
            // field in the body as in registration.
            if (!IsAgentAuthorized(request, settings.GetEnrollmentToken()))
                return Results.Unauthorized();

            EnterpriseSnapshot? snapshot;
            try
            {
                // Uses the shared options, so camelCase fields from the agent map
                // case-insensitively onto the contract type.
                snapshot = await JsonSerializer.DeserializeAsync<EnterpriseSnapshot>(request.Body, jsonOptions);
            }
            catch (JsonException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }

            // A body of literal "null" deserializes to null without throwing, so the null check
            // here is still needed.
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.DeviceId))
                return Results.BadRequest(new { error = "invalid snapshot" });

            if (!license.AllowIngest(snapshot.DeviceId, out var ingestBlock))
                return Results.Json(new { error = ingestBlock }, statusCode: StatusCodes.Status402PaymentRequired);

            // A missing timestamp arrives as default(DateTimeOffset). It is replaced by the server
            // time so history ordering and outage detection have a real value.
            if (snapshot.UpdatedUtc == default)
                snapshot.UpdatedUtc = DateTimeOffset.UtcNow;

            // The snapshot is stored before the alert checks start, so whatever the checks read
            // from the database already includes it.
            db.SaveSnapshot(snapshot);
            // Both alert tasks are discarded, not awaited. The agent gets its 200 without waiting
            // for webhook or mail delivery, and CancellationToken.None keeps the checks alive
            // after the request ends.
            _ = alerts.NotifyCriticalSnapshotAsync(snapshot, CancellationToken.None);
            _ = thresholds.EvaluateAsync(snapshot, CancellationToken.None);
            return Results.Ok(new { ok = true });
        });

        // No authorization is applied, so monitoring can poll it. It reports only license and
        // device counts.
        app.MapGet("/api/health", (EnterpriseLicenseService license) =>
        {
            var lic = license.GetState();
            return Results.Json(new
            {
                service = "welnelia-enterprise",
                status = "ok",
                utc = DateTimeOffset.UtcNow,
                licensed = lic.IsLicensed,
                trial = lic.IsTrial,
                trialExpired = lic.IsTrialExpired,
                trialDaysRemaining = lic.TrialDaysRemaining,
                devices = new
                {
                    used = lic.UsedDevices,
                    max = lic.UnlimitedDevices ? 0 : lic.MaxDevices,
                    unlimited = lic.UnlimitedDevices
                }
            });
        });
    }

    /// <summary>
    /// Login, logout and session-info endpoints backed by the cookie scheme.
    /// </summary>
    private static void MapAuthApis(WebApplication app, JsonSerializerOptions jsonOptions)
    {
        app.MapPost("/api/auth/login", async (
            LoginRequest body,
            HttpContext http,
            EnterpriseSettingsService settings,
            EnterpriseUserDirectory users,
            EnterpriseLicenseService license) =>
        {
            // Blank username or password is rejected before either credential store is consulted.
            if (body is null || string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrWhiteSpace(body.Password))
                return Results.BadRequest(new { error = "Benutzername und Passwort erforderlich." });

            // The directory is tried first. The settings admin account is the fallback and always
            // gets the Administrator role.
            var ok = users.TryAuthenticate(body.Username, body.Password, out var role);
            // This branch runs only when the directory rejected the credentials. A directory user
            // with the same name as the settings admin is therefore authenticated by the directory
            // first.
            if (!ok && settings.ValidateAdmin(body.Username, body.Password))
            {
                ok = true;
                role = "Administrator";
            }

            if (!ok)
                return Results.Json(new { error = "Anmeldung fehlgeschlagen." }, statusCode: StatusCodes.Status401Unauthorized);

            // The session carries just two claims, the trimmed name and one role. The role is what
            // the ViewerPlus, OperatorPlus and AdminOnly policies check.
            var claims = new List<Claim>
            {
                new(ClaimTypes.Name, body.Username.Trim()),
                new(ClaimTypes.Role, role)
            };
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new ClaimsPrincipal(identity);

            // RememberMe makes the cookie persistent for 14 days. Otherwise it is a
            // browser-session cookie with a 12 hour expiry on the ticket.
            await http.SignInAsync(
                CookieAuthenticationDefaults.AuthenticationScheme,
                principal,
                new AuthenticationProperties
                {
                    IsPersistent = body.RememberMe,
                    ExpiresUtc = body.RememberMe
                        ? DateTimeOffset.UtcNow.AddDays(14)
                        : DateTimeOffset.UtcNow.AddHours(12)
                });

            // The license state is returned with the login response, so the UI can show trial or
            // feature limits without a second call.
            return Results.Ok(new
            {
                ok = true,
                username = body.Username.Trim(),
                role,
                license = license.GetState()
            });
        });

        // The parameterless RequireAuthorization only demands an authenticated user, whatever the
        // role.
        app.MapPost("/api/auth/logout", async (HttpContext http) =>
        {
            await http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.Ok(new { ok = true });
        }).RequireAuthorization();

        // Returns session details for the UI: name, role, organization, refresh interval and
        // license.
        app.MapGet("/api/auth/me", (HttpContext http, EnterpriseSettingsService settings, EnterpriseLicenseService license) =>
        {
            if (http.User.Identity?.IsAuthenticated != true)
                return Results.Unauthorized();

            var s = settings.Get();
            return Results.Json(new
            {
                username = http.User.Identity.Name ?? s.AdminUsername,
                role = http.User.FindFirstValue(ClaimTypes.Role) ?? "Administrator",
                organizationName = s.OrganizationName,
                uiRefreshSeconds = s.UiRefreshSeconds,
                license = license.GetState()
            }, jsonOptions);
        }).RequireAuthorization("ViewerPlus");
    }

    /// <summary>
    /// Endpoints for the browser UI. Each one is tied to a role policy, and some also require a
    /// license feature before they act.
    /// </summary>
    private static void MapAdminApis(WebApplication app, JsonSerializerOptions jsonOptions)
    {
        // Viewer+ — Dashboard und Lesezugriff
        app.MapGet("/api/fleet", (FleetDatabase db, EnterpriseLicenseService license) =>
            Results.Json(new { overview = db.GetOverview(), license = license.GetState() }, jsonOptions))
            .RequireAuthorization("ViewerPlus");

        // hours comes from the query string, for example ?hours=48, and defaults to 24 when
        // absent. Each point is projected to the hour bucket and its four counts.
        app.MapGet("/api/fleet/trend", (FleetDatabase db, int hours = 24) =>
        {
            var points = db.GetFleetTrend(hours)
                .Select(t => new { t.UtcHour, t.Online, t.Offline, t.Critical, t.Warning });
            return Results.Json(points, jsonOptions);
        }).RequireAuthorization("ViewerPlus");

        // Returns the last stored snapshot for the device, or 404 when none exists.
        app.MapGet("/api/devices/{deviceId}", (string deviceId, FleetDatabase db) =>
        {
            var snap = db.GetSnapshot(deviceId);
            return snap == null ? Results.NotFound() : Results.Json(snap, jsonOptions);
        }).RequireAuthorization("ViewerPlus");

        // No existence check here. An unknown device ID yields whatever GetHistory returns, not a
        // 404.
        app.MapGet("/api/devices/{deviceId}/history", (string deviceId, FleetDatabase db, int hours = 24) =>
            Results.Json(db.GetHistory(deviceId, hours), jsonOptions))
            .RequireAuthorization("ViewerPlus");

        // Operator+ — Inventar, Ping, Alert-Kanäle
        app.MapPut("/api/devices/{deviceId}/meta", (string deviceId, DeviceMetaRequest body, FleetDatabase db) =>
        {
            // The existence check gives a 404 for unknown IDs instead of passing them to the
            // update.
            if (!db.DeviceExists(deviceId))
                return Results.NotFound();
            // A null body passes three nulls, and what that does to stored values is up to
            // UpdateDeviceMeta.
            db.UpdateDeviceMeta(deviceId, body?.Site, body?.GroupName, body?.Tags);
            return Results.Ok(new { ok = true });
        }).RequireAuthorization("OperatorPlus");

        // Creates a fleet entry before any agent connects. The agent later has to register with
        // the same device ID and the current enrollment token.
        app.MapPost("/api/devices/manual", (ManualDeviceRequest body, FleetDatabase db, EnterpriseLicenseService license) =>
        {
            if (body is null || string.IsNullOrWhiteSpace(body.DisplayName))
                return Results.BadRequest(new { error = "Anzeigename ist erforderlich." });

            // Without a supplied ID, a GUID in "N" format is generated: 32 hex digits with no
            // dashes, which always passes the length check below.
            var deviceId = string.IsNullOrWhiteSpace(body.DeviceId)
                ? Guid.NewGuid().ToString("N")
                : body.DeviceId.Trim();

            // The 4–128 bound applies to the trimmed ID. For example, "  ab  " trims to "ab"
            // (length 2) and is rejected.
            if (deviceId.Length < 4 || deviceId.Length > 128)
                return Results.BadRequest(new { error = "Geräte-ID muss 4–128 Zeichen haben." });

            // Duplicates get 409 before the license check, so an existing device never consumes a
            // license decision.
            if (db.DeviceExists(deviceId))
                return Results.Conflict(new { error = "Geräte-ID ist bereits in der Fleet vorhanden." });

            if (!license.AllowDeviceRegistration(deviceId, out var manualBlock))
                return Results.Json(new { error = manualBlock }, statusCode: StatusCodes.Status402PaymentRequired);

            var displayName = body.DisplayName.Trim();
            // The host name falls back to the display name, just as agent registration falls back
            // the other way round.
            var hostName = string.IsNullOrWhiteSpace(body.HostName) ? displayName : body.HostName.Trim();

            // The stored registration has an empty token field. The manual path is authorized by
            // the operator's cookie, not by an enrollment token.
            db.RegisterDevice(new DeviceRegistration
            {
                DeviceId = deviceId,
                DisplayName = displayName,
                HostName = hostName,
                EnrollmentToken = string.Empty
            });

            // Metadata is written only if at least one of site, group or tags is non-blank.
            if (!string.IsNullOrWhiteSpace(body.Site) || !string.IsNullOrWhiteSpace(body.GroupName) || !string.IsNullOrWhiteSpace(body.Tags))
                db.UpdateDeviceMeta(deviceId, body.Site, body.GroupName, body.Tags);

            return Results.Json(new
            {
                ok = true,
                deviceId,
                displayName,
                hostName,
                message = "Gerät vorbereitet. Agent mit derselben Geräte-ID und aktuellem Enrollment-Token verbinden."
            }, jsonOptions);
        }).RequireAuthorization("OperatorPlus");

        // Admin — Gerät entfernen
        app.MapDelete("/api/devices/{deviceId}", (string deviceId, FleetDatabase db) =>
        {
            // TryRemoveDevice's result decides between 200 and 404.
            return db.TryRemoveDevice(deviceId)
                ? Results.Ok(new { ok = true })
                : Results.NotFound();
        }).RequireAuthorization("AdminOnly");

        // The handler checks the remote-actions license flag and whether the device exists, then
        // replies that the action is queued. Nothing else is stored by this handler.
        app.MapPost("/api/devices/{deviceId}/actions/ping-local", (string deviceId, FleetDatabase db, EnterpriseLicenseService license) =>
        {
            // The license check comes before the device lookup, so an unlicensed server answers
            // 403 even for unknown IDs.
            if (!license.GetState().CanUseRemoteActions)
                return Results.Json(new { error = "Remote-Aktionen sind in der Lizenz nicht freigeschaltet." }, statusCode: StatusCodes.Status403Forbidden);
            if (!db.DeviceExists(deviceId))
                return Results.NotFound();
            return Results.Json(new
            {
                ok = true,
                queued = true,
                action = "ping-local",
                message = "Aktion vorgemerkt. Agent-seitige Ausführung folgt mit dem nächsten Heartbeat-Kanal."
            }, jsonOptions);
        }).RequireAuthorization("OperatorPlus");

        // Settings are passed through ToPublicSettings, so the password hash never leaves the
        // server.
        app.MapGet("/api/settings", (EnterpriseSettingsService settings, EnterpriseLicenseService license) =>
            Results.Json(new { settings = ToPublicSettings(settings.Get()), license = license.GetState() }, jsonOptions))
            .RequireAuthorization("AdminOnly");

        // Partial update: each field is applied only when supplied, and blank strings leave the
        // stored value unchanged.
        app.MapPut("/api/settings", (SettingsUpdateRequest body, EnterpriseSettingsService settings, EnterpriseLicenseService license) =>
        {
            // This runs before the body check, so an unlicensed or expired server always answers
            // 402, even to a malformed request.
            if (!license.GetState().IsLicensed)
                return Results.Json(new { error = "Testversion abgelaufen oder Lizenz inaktiv — Einstellungen sind schreibgeschützt." },
                    statusCode: StatusCodes.Status402PaymentRequired);

            if (body is null)
                return Results.BadRequest(new { error = "Ungültige Anfrage." });
            try
            {
                // All field changes happen inside one Update callback. Validation errors from the
                // settings service arrive as ArgumentException and become a 400 below.
                settings.Update(s =>
                {
                    if (!string.IsNullOrWhiteSpace(body.OrganizationName))
                        s.OrganizationName = body.OrganizationName.Trim();
                    // Setting a new token here invalidates agents that still use the old one,
                    // because registration and ingest compare against the current value.
                    if (!string.IsNullOrWhiteSpace(body.EnrollmentToken))
                        s.EnrollmentToken = body.EnrollmentToken.Trim();
                    if (body.OutageTimeoutSeconds is { } t)
                        s.OutageTimeoutSeconds = t;
                    if (body.UiRefreshSeconds is { } r)
                        s.UiRefreshSeconds = r;
                    if (!string.IsNullOrWhiteSpace(body.AdminUsername))
                        s.AdminUsername = body.AdminUsername.Trim();
                    if (body.RequireHttpsCookies is { } https)
                        s.RequireHttpsCookies = https;
                });

                // The password is set in a separate call after Update. If SetPassword throws, the
                // field changes above have already been applied.
                if (!string.IsNullOrWhiteSpace(body.NewPassword))
                    settings.SetPassword(body.NewPassword);

                return Results.Json(ToPublicSettings(settings.Get()), jsonOptions);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).RequireAuthorization("AdminOnly");

        // Generates a fresh enrollment token. Agents must be given the new value before they can
        // register or send snapshots again.
        app.MapPost("/api/settings/rotate-enrollment-token", (EnterpriseSettingsService settings, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().IsLicensed)
                return Results.Json(new { error = "Testversion abgelaufen oder Lizenz inaktiv." },
                    statusCode: StatusCodes.Status402PaymentRequired);

            // 24 random bytes encode to exactly 32 Base64 characters with no '=' padding.
            // Replacing '+' and '/' gives a token that is safe in URLs and headers.
            var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            settings.Update(s => s.EnrollmentToken = token);
            return Results.Json(ToPublicSettings(settings.Get()), jsonOptions);
        }).RequireAuthorization("AdminOnly");

        // Returns SMTP settings for editing. The stored password is not sent, only a hasPassword
        // flag.
        app.MapGet("/api/settings/smtp", (EnterpriseMailService mail) =>
        {
            var cfg = mail.Get();
            return Results.Json(new
            {
                host = cfg.Host,
                port = cfg.Port,
                useSsl = cfg.UseSsl,
                username = cfg.Username,
                hasPassword = !string.IsNullOrWhiteSpace(cfg.Password),
                fromAddress = cfg.FromAddress,
                fromName = cfg.FromName,
                enabled = cfg.Enabled
            }, jsonOptions);
        }).RequireAuthorization("AdminOnly");

        // Merges the request into the current settings: a null field keeps the stored value. A
        // non-null empty string, such as Host "", is trimmed and stored as empty.
        app.MapPut("/api/settings/smtp", (SmtpUpdateRequest body, EnterpriseMailService mail) =>
        {
            if (body is null)
                return Results.BadRequest(new { error = "Ungültige Anfrage." });
            var current = mail.Get();
            var updated = new SmtpSettings
            {
                Host = body.Host?.Trim() ?? current.Host,
                Port = body.Port ?? current.Port,
                UseSsl = body.UseSsl ?? current.UseSsl,
                Username = body.Username?.Trim() ?? current.Username,
                Password = string.IsNullOrEmpty(body.Password) ? current.Password : body.Password,
                FromAddress = body.FromAddress?.Trim() ?? current.FromAddress,
                FromName = body.FromName?.Trim() ?? current.FromName,
                Enabled = body.Enabled ?? current.Enabled
            };
            mail.Save(updated);
            return Results.Json(new { ok = true }, jsonOptions);
        }).RequireAuthorization("AdminOnly");

        // Sends a fixed test message through the configured SMTP settings to the one given
        // address.
        app.MapPost("/api/settings/smtp/test-mail", async (
            SmtpTestRequest body,
            EnterpriseMailService mail,
            CancellationToken ct) =>
        {
            if (body is null || string.IsNullOrWhiteSpace(body.To))
                return Results.BadRequest(new { error = "Empfängeradresse erforderlich." });

            var (ok, message) = await mail.SendAsync(
                new[] { body.To },
                "WelneLia Enterprise – Test-E-Mail",
                "<p>Dies ist eine Test-E-Mail von WelneLia Enterprise. Der SMTP-Versand funktioniert.</p>",
                ct).ConfigureAwait(false);

            // SendAsync reports failure as a message rather than an exception, and that message is
            // returned as a 400.
            return ok
                ? Results.Json(new { ok = true, message }, jsonOptions)
                : Results.BadRequest(new { error = message });
        }).RequireAuthorization("AdminOnly");

        app.MapGet("/api/license", (EnterpriseLicenseService license) =>
            Results.Json(license.GetState(), jsonOptions))
            .RequireAuthorization("ViewerPlus");

        // Activation result and message come from the license service. The resulting license state
        // is returned on both success and failure so the UI can refresh.
        app.MapPut("/api/license", (LicenseActivateRequest body, EnterpriseLicenseService license) =>
        {
            if (body is null || string.IsNullOrWhiteSpace(body.LicenseKey))
                return Results.BadRequest(new { error = "Lizenzschlüssel erforderlich." });
            var (ok, message) = license.Activate(body.LicenseKey);
            if (!ok)
                return Results.BadRequest(new { error = message, license = license.GetState() });
            return Results.Json(new { ok = true, message, license = license.GetState() }, jsonOptions);
        }).RequireAuthorization("AdminOnly");

        // Clears the stored license and returns the state the server falls back to.
        app.MapDelete("/api/license", (EnterpriseLicenseService license) =>
        {
            license.Clear();
            return Results.Json(new { ok = true, license = license.GetState() }, jsonOptions);
        }).RequireAuthorization("AdminOnly");

        // Returns the 100 most recent alerts.
        app.MapGet("/api/alerts", (FleetDatabase db) =>
            Results.Json(db.GetRecentAlerts(100), jsonOptions))
            .RequireAuthorization("ViewerPlus");

        // days comes from the query string and defaults to 7.
        app.MapGet("/api/alerts/timeline", (FleetDatabase db, int days = 7) =>
            Results.Json(db.GetAlertsTimeline(days), jsonOptions))
            .RequireAuthorization("ViewerPlus");

        app.MapGet("/api/alerts/settings", (AlertNotificationService alerts, EnterpriseLicenseService license) =>
            Results.Json(new { channels = alerts.Get(), license = license.GetState() }, jsonOptions))
            .RequireAuthorization("ViewerPlus");

        // Only enabling the channels needs the webhook license, so a server without it can still
        // save settings with Enabled set to false.
        app.MapPut("/api/alerts/settings", (AlertChannelSettings body, AlertNotificationService alerts, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().CanUseAlertWebhooks && body is { Enabled: true })
                return Results.Json(new { error = "Alert-Webhooks sind in der Lizenz nicht freigeschaltet." },
                    statusCode: StatusCodes.Status403Forbidden);
            // A null body is saved as a default AlertChannelSettings. What Save returns is sent
            // back to the client.
            return Results.Json(alerts.Save(body ?? new AlertChannelSettings()), jsonOptions);
        }).RequireAuthorization("OperatorPlus");

        app.MapGet("/api/alerts/thresholds", (ThresholdAlertService thresholds) =>
            Results.Json(thresholds.Get(), jsonOptions))
            .RequireAuthorization("ViewerPlus");

        // A null body saves default thresholds. There is no license check on this endpoint.
        app.MapPut("/api/alerts/thresholds", (ThresholdSettings body, ThresholdAlertService thresholds) =>
            Results.Json(thresholds.Save(body ?? new ThresholdSettings()), jsonOptions))
            .RequireAuthorization("OperatorPlus");

        // Needs both the ViewerPlus role and the reporting license flag.
        app.MapGet("/api/reports/fleet.csv", (FleetDatabase db, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().CanUseReporting)
                return Results.Json(new { error = "Reporting ist in der Lizenz nicht freigeschaltet." },
                    statusCode: StatusCodes.Status403Forbidden);
            var csv = db.ExportFleetCsv();
            // UTF8.GetBytes writes no byte-order mark, and the charset in the content type tells
            // clients the encoding.
            var bytes = System.Text.Encoding.UTF8.GetBytes(csv);
            return Results.File(bytes, "text/csv; charset=utf-8", "welnelia-fleet.csv");
        }).RequireAuthorization("ViewerPlus");

        app.MapGet("/api/reports/weekly/settings", (WeeklyReportSettingsService svc) =>
            Results.Json(svc.Get(), jsonOptions)).RequireAuthorization("AdminOnly");

        // A null body saves default weekly report settings.
        app.MapPut("/api/reports/weekly/settings", (WeeklyReportSettings body, WeeklyReportSettingsService svc) =>
            Results.Json(svc.Save(body ?? new WeeklyReportSettings()), jsonOptions)).RequireAuthorization("AdminOnly");

        // Uses the same WeeklyReportHostedService instance that runs in the background, and sends
        // with the currently saved settings rather than settings from the request.
        app.MapPost("/api/reports/weekly/send-now", async (WeeklyReportHostedService svc, WeeklyReportSettingsService settingsSvc, CancellationToken ct) =>
        {
            var settings = settingsSvc.Get();
            var (ok, message) = await svc.SendReportAsync(settings, ct).ConfigureAwait(false);
            return ok
                ? Results.Json(new { ok = true, message }, jsonOptions)
                : Results.BadRequest(new { error = message });
        }).RequireAuthorization("AdminOnly");

        // All user-directory endpoints require the multi-user license. The list endpoint also
        // returns an empty users array with its 403.
        app.MapGet("/api/users", (EnterpriseUserDirectory users, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().CanUseMultiUser)
                return Results.Json(new { error = "Mehrbenutzer ist in der Lizenz nicht freigeschaltet.", users = Array.Empty<object>() },
                    statusCode: StatusCodes.Status403Forbidden);
            return Results.Json(users.List(), jsonOptions);
        }).RequireAuthorization("AdminOnly");

        app.MapPut("/api/users", (UserUpsertRequest body, EnterpriseUserDirectory users, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().CanUseMultiUser)
                return Results.Json(new { error = "Mehrbenutzer ist in der Lizenz nicht freigeschaltet." },
                    statusCode: StatusCodes.Status403Forbidden);
            // Validation of username, password and role is left to Upsert. Its message is returned
            // as the 200 or 400 body.
            var (ok, message) = users.Upsert(body.Username, body.Password, body.Role);
            return ok ? Results.Ok(new { ok = true, message }) : Results.BadRequest(new { error = message });
        }).RequireAuthorization("AdminOnly");

        app.MapDelete("/api/users/{username}", (string username, EnterpriseUserDirectory users, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().CanUseMultiUser)
                return Results.Json(new { error = "Mehrbenutzer ist in der Lizenz nicht freigeschaltet." },
                    statusCode: StatusCodes.Status403Forbidden);
            // Remove reports success or failure through its result, and a refusal is returned as
            // 400, not 404.
            var (ok, message) = users.Remove(username);
            return ok ? Results.Ok(new { ok = true, message }) : Results.BadRequest(new { error = message });
        }).RequireAuthorization("AdminOnly");

        // Reads the database provider configuration from the store, not from the open
        // FleetDatabase, so it shows saved values that may not be active until restart.
        app.MapGet("/api/settings/database", (IHostEnvironment env, IConfiguration config, EnterpriseLicenseService license) =>
        {
            var cfg = DatabaseProviderStore.Load(env, config);
            var canRemote = license.GetState().CanUseRemoteDatabase;
            return Results.Json(new
            {
                provider = cfg.Provider,
                sqlServerConnectionString = cfg.SqlServerConnectionString,
                oracleConnectionString = cfg.OracleConnectionString,
                remoteDatabaseAllowed = canRemote,
                note = canRemote
                    ? "SQL Server/Oracle sind lizenziert. Provider-Wechsel wird gespeichert; die Fleet-Datenbank ist ein Singleton, das die Verbindung beim Start öffnet — ein Neustart des Fleet-Servers ist nötig, damit der neue Provider aktiv wird."
                    : "Remote-Datenbank (SQL Server / Oracle) erfordert eine Enterprise-Lizenz mit SqlServerStorage-Feature."
            }, jsonOptions);
        }).RequireAuthorization("AdminOnly");

        // Saving a provider goes through three gates: license for remote providers, a live
        // connection test, then persistence.
        app.MapPut("/api/settings/database", async (DatabaseProviderConfig body, IHostEnvironment env, EnterpriseLicenseService license, CancellationToken ct) =>
        {
            if (body is null)
                return Results.BadRequest(new { error = "Ungültige Anfrage." });

            // Only "SqlServer" and "Oracle", in any letter case, need the remote-database license.
            // Any other provider name skips the license check.
            var requiresRemote = string.Equals(body.Provider, "SqlServer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(body.Provider, "Oracle", StringComparison.OrdinalIgnoreCase);
            if (requiresRemote && !license.GetState().CanUseRemoteDatabase)
                return Results.Json(new { error = "Remote-Datenbank (SQL Server / Oracle) ist in der Lizenz nicht freigeschaltet." },
                    statusCode: StatusCodes.Status403Forbidden);

            // Nothing is saved unless the connection test succeeds, and a failing test returns its
            // message as 400.
            var (ok, message) = await DatabaseProviderStore.TestAsync(body, ct).ConfigureAwait(false);
            if (!ok)
                return Results.BadRequest(new { error = message });

            DatabaseProviderStore.Save(env, body);

            var restartNote = " Neustart des Fleet-Servers erforderlich, damit die Änderung wirksam wird.";
            // restartRequired is always true, because the singleton FleetDatabase keeps the
            // connection it opened at startup.
            return Results.Json(new { ok = true, message = message + restartNote, provider = body.Provider, restartRequired = true }, jsonOptions);
        }).RequireAuthorization("AdminOnly");

        // Tests a connection without saving. A null body is tested as a default
        // DatabaseProviderConfig.
        app.MapPost("/api/settings/database/test", async (DatabaseProviderConfig body, CancellationToken ct) =>
        {
            var (ok, message) = await DatabaseProviderStore.TestAsync(body ?? new DatabaseProviderConfig(), ct).ConfigureAwait(false);
            return ok ? Results.Json(new { ok = true, message }, jsonOptions) : Results.BadRequest(new { error = message });
        }).RequireAuthorization("AdminOnly");

        app.MapPost("/api/tools/ping", async (ToolsPingRequest body, CancellationToken ct) =>
        {
            try
            {
                // Zero or negative counts become 4. Any exception from the tool is returned as a
                // 400 with its message.
                var result = await ServerToolsService.PingAsync(body.Host, body.Count <= 0 ? 4 : body.Count, ct);
                return Results.Json(result, jsonOptions);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).RequireAuthorization("OperatorPlus");

        // DNS lookup for the given host. Errors are handled the same way as for ping.
        app.MapPost("/api/tools/dns", async (ToolsHostRequest body, CancellationToken ct) =>
        {
            try
            {
                var result = await ServerToolsService.DnsLookupAsync(body.Host, ct);
                return Results.Json(result, jsonOptions);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).RequireAuthorization("OperatorPlus");

        // Checks a TCP port on the given host. Validation of host and port is left to
        // ServerToolsService.
        app.MapPost("/api/tools/port", async (ToolsPortRequest body, CancellationToken ct) =>
        {
            try
            {
                var result = await ServerToolsService.PortCheckAsync(body.Host, body.Port, ct);
                return Results.Json(result, jsonOptions);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).RequireAuthorization("OperatorPlus");
    }

    /// <summary>
    /// Request bodies for the endpoints above. They are private because only this class binds them.
    /// </summary>
    private sealed record LoginRequest(string Username, string Password, bool RememberMe = false);

    /// <summary>
    /// Every field is nullable so that a null means "leave unchanged" in the settings update.
    /// </summary>
    private sealed record SettingsUpdateRequest(
        string? OrganizationName,
        string? EnrollmentToken,
        int? OutageTimeoutSeconds,
        int? UiRefreshSeconds,
        string? AdminUsername,
        string? NewPassword,
        bool? RequireHttpsCookies);

    private sealed record LicenseActivateRequest(string LicenseKey);

    private sealed record DeviceMetaRequest(string? Site, string? GroupName, string? Tags);

    private sealed record ManualDeviceRequest(
        string? DeviceId,
        string? DisplayName,
        string? HostName,
        string? Site,
        string? GroupName,
        string? Tags);

    private sealed record UserUpsertRequest(string? Username, string? Password, string? Role);

    /// <summary>
    /// Count defaults to 4 when omitted. The ping handler also maps values ≤ 0 to 4.
    /// </summary>
    private sealed record ToolsPingRequest(string? Host, int Count = 4);
    private sealed record ToolsHostRequest(string? Host);
    private sealed record ToolsPortRequest(string? Host, int Port);

    private sealed record SqlAdminQueryRequest(string? Sql);

    /// <summary>
    /// All fields are nullable, matching the merge-with-current logic of the SMTP update.
    /// </summary>
    private sealed record SmtpUpdateRequest(
        string? Host,
        int? Port,
        bool? UseSsl,
        string? Username,
        string? Password,
        string? FromAddress,
        string? FromName,
        bool? Enabled);

    private sealed record SmtpTestRequest(string? To);

    /// <summary>
    /// SQL admin endpoints. Each one requires the AdminOnly role and the SqlAdmin license flag,
    /// with the license checked before any database access.
    /// </summary>
    private static void MapSqlAdminApis(WebApplication app, JsonSerializerOptions jsonOptions)
    {
        app.MapGet("/api/sqladmin/schema", (EnterpriseSqlAdminService sqlAdmin, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().CanUseSqlAdmin)
                return SqlAdminUnlicensedResult();
            // Schema read failures become a 400 with the exception message.
            try
            {
                return Results.Json(sqlAdmin.GetSchema(), jsonOptions);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).RequireAuthorization("AdminOnly");

        app.MapGet("/api/sqladmin/tables/{name}", (string name, EnterpriseSqlAdminService sqlAdmin, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().CanUseSqlAdmin)
                return SqlAdminUnlicensedResult();
            // Any exception while reading a table is reported as 404, on the basis that the usual
            // cause is an unknown table name.
            try
            {
                return Results.Json(sqlAdmin.GetTableDetail(name), jsonOptions);
            }
            catch (Exception ex)
            {
                return Results.NotFound(new { error = ex.Message });
            }
        }).RequireAuthorization("AdminOnly");

        app.MapPost("/api/sqladmin/query", (SqlAdminQueryRequest body, EnterpriseSqlAdminService sqlAdmin, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().CanUseSqlAdmin)
                return SqlAdminUnlicensedResult();
            // The SQL text is passed through as-is, even when null. Errors are expected inside the
            // returned result, since no try/catch surrounds this call.
            var result = sqlAdmin.ExecuteQuery(body?.Sql);
            return Results.Json(result, jsonOptions);
        }).RequireAuthorization("AdminOnly");

        app.MapPost("/api/sqladmin/backup", (EnterpriseSqlAdminService sqlAdmin, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().CanUseSqlAdmin)
                return SqlAdminUnlicensedResult();
            // A failed result is returned as 400 with the full result object, not just an error
            // string.
            var result = sqlAdmin.Backup();
            if (!result.Ok)
                return Results.BadRequest(result);
            return Results.Json(result, jsonOptions);
        }).RequireAuthorization("AdminOnly");

        app.MapPost("/api/sqladmin/optimize", (EnterpriseSqlAdminService sqlAdmin, EnterpriseLicenseService license) =>
        {
            if (!license.GetState().CanUseSqlAdmin)
                return SqlAdminUnlicensedResult();
            var result = sqlAdmin.Optimize();
            if (!result.Ok)
                return Results.BadRequest(result);
            return Results.Json(result, jsonOptions);
        }).RequireAuthorization("AdminOnly");
    }

    /// <summary>
    /// Projection of the settings that the admin UI may see. The password hash is reduced to a
    /// hasPassword flag. The enrollment token is included so admins can hand it to agents.
    /// </summary>
    private static object ToPublicSettings(EnterpriseSettings s) => new
    {
        organizationName = s.OrganizationName,
        enrollmentToken = s.EnrollmentToken,
        outageTimeoutSeconds = s.OutageTimeoutSeconds,
        uiRefreshSeconds = s.UiRefreshSeconds,
        adminUsername = s.AdminUsername,
        requireHttpsCookies = s.RequireHttpsCookies,
        hasPassword = !string.IsNullOrWhiteSpace(s.AdminPasswordHash)
    };

    /// <summary>
    /// The X-Enrollment-Token header takes precedence. The Authorization header is read only if
    /// that header is missing or blank.
    /// </summary>
    private static bool IsAgentAuthorized(HttpRequest request, string expected)
    {
        // If the header is sent more than once, ToString joins the values with commas, and the
        // joined string will then not match a single token.
        var header = request.Headers["X-Enrollment-Token"].ToString();
        if (string.IsNullOrWhiteSpace(header))
        {
            var auth = request.Headers.Authorization.ToString();
            // The prefix match ignores case. For example, "bearer abc123" yields "abc123", and
            // surrounding spaces are removed later by TokenMatches.
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                header = auth["Bearer ".Length..];
        }

        return TokenMatches(header, expected);
    }

    /// <summary>
    /// Blank input never matches. Otherwise both sides are trimmed and compared ordinally and
    /// case-sensitively, so " Abc " matches "Abc" but not "abc".
    /// </summary>
    private static bool TokenMatches(string? provided, string expected) =>
        !string.IsNullOrWhiteSpace(provided)
        && string.Equals(provided.Trim(), expected.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Shared 403 response for every SQL admin endpoint when the license lacks the SqlAdmin
    /// feature.
    /// </summary>
    internal static IResult SqlAdminUnlicensedResult() =>
        Results.Json(new { error = "SQL-Admin ist in der Lizenz nicht freigeschaltet." },
            statusCode: StatusCodes.Status403Forbidden);
}
