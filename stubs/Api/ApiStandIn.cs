// Plain stand-in for the game's web API: an in-memory ASP.NET Core minimal API on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Api
{
    public sealed class ApiStandIn : IDisposable
    {
        /// <summary>The client's "no keyword" segment: list all levels.</summary>
        public const string AllLevels = "aerwwegtaergfshzjwtwhtzjehrtz";
        static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { IncludeFields = true };
        static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        WebApplication app;
        Action<string> print;
        int disposed;

        public string Url { get; private set; }
        public Store Store { get; private set; }

        ApiStandIn()
        {
        }

        /// <summary>Binds http://127.0.0.1 on a free port and returns once listening.</summary>
        public static ApiStandIn Start(IEnumerable<string> admins = null, Action<string> print = null)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0));
            var api = new ApiStandIn { app = builder.Build(), Store = new Store(admins), print = print ?? Console.WriteLine };
            api.MapRoutes();
            Task.Run(() => api.app.StartAsync()).GetAwaiter().GetResult();
            api.Url = api.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/');
            return api;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                Task.Run(async () => { await app.StopAsync(); await app.DisposeAsync(); }).GetAwaiter().GetResult();
            }
        }

        void MapRoutes()
        {
            Map("POST", "/api/test", false, c => Results.Ok());
            Map("POST", "/auth", false, c =>
            {
                User u = Store.FindUser(c.Body.UserName);
                if (u == null || u.Password != c.Body.Password) return Error("InvalidLogin", "Wrong user name or password.");
                return u.Banned ? Error("Banned", "This user is banned.")
                    : !u.Confirmed ? Error("EmailNotConfirmed", "The email address is not confirmed yet.") : TokenAnswer(u);
            });
            Map("PUT", "/auth", false, c =>
            {
                Body b = c.Body;
                var errors = new List<string>();
                if (Store.FindUser(b.UserName) != null) errors.AddRange(new[] { "DuplicateUserName", $"Username '{b.UserName}' is already taken." });
                if (Store.FindByEmail(b.Email) != null) errors.AddRange(new[] { "DuplicateEmail", $"Email '{b.Email}' is already taken." });
                if (errors.Count > 0) return Error(errors.ToArray());
                var u = new User { UserName = b.UserName.Trim(), Email = b.Email.Trim(), Password = b.Password, Admin = Store.Admins.Contains(b.UserName.Trim()) };
                Store.Users.Add(u);
                SendCode(u.Email, "confirm", u.UserName);
                return Json(new { u.UserName, u.Email });
            });
            Map("POST", "/auth/confirmemail", false, c =>
            {
                User u = Store.FindByEmail(c.Body.Email);
                if (u == null || Store.TakeCode(u.Email, "confirm", c.Body.Code) == null) return Error("InvalidCode", "The code is wrong.");
                u.Confirmed = true;
                return u.Banned ? Error("Banned", "This user is banned.") : TokenAnswer(u);
            });
            Map("POST", "/auth/forgotpassword", false, c =>
            {
                User u = Store.FindByEmail(c.Body.Text);
                if (u == null) return Error("UserNotFound", "No user has this email address.");
                SendCode(u.Email, "reset", u.UserName);
                return Results.Ok();
            });
            Map("POST", "/auth/forgotpasswordconfirm", false, c =>
            {
                User u = Store.FindByEmail(c.Body.Email);
                if (u == null || Store.TakeCode(u.Email, "reset", c.Body.Code) == null) return Error("InvalidCode", "The code is wrong.");
                u.Password = c.Body.Password;
                u.Confirmed = true;
                return u.Banned ? Error("Banned", "This user is banned.") : TokenAnswer(u);
            });
            Map("GET", "/auth", true, c => Json(new { c.User.UserName, c.User.Email }));
            Map("POST", "/auth/updateemail", true, c =>
            {
                string email = c.Body.Email?.Trim();
                if (c.Body.Password != c.User.Password) return Error("PasswordMismatch", "Incorrect password.");
                if (Store.FindByEmail(email) != null) return Error("DuplicateEmail", $"Email '{email}' is already taken.");
                SendCode(email, "change", c.User.UserName);
                return Results.Ok();
            });
            Map("POST", "/auth/confirmchangeemail", true, c =>
            {
                PendingCode p = Store.Codes.GetValueOrDefault(c.Body.Email?.Trim() ?? "");
                if (p == null || !Store.Same(p.UserName, c.User.UserName) || Store.TakeCode(p.Email, "change", c.Body.Code) == null) return Error("InvalidCode", "The code is wrong.");
                c.User.Email = p.Email;
                return Results.Ok();
            });
            Map("POST", "/auth/updatepassword", true, c =>
            {
                if (c.Body.OldPassword != c.User.Password) return Error("PasswordMismatch", "Incorrect password.");
                c.User.Password = c.Body.NewPassword;
                return Results.Ok();
            });
            Map("POST", "/auth/deleteprofile", true, c =>
            {
                if (c.Body.Password != c.User.Password) return Error("PasswordMismatch", "Incorrect password.");
                Store.DropUser(c.User, true);
                return Results.Ok();
            });
            Map("POST", "/auth/ban", true, c =>
            {
                if (!c.User.Admin) return Results.StatusCode(403);
                User u = Store.FindUser(c.Body.Text);
                if (u == null) return Error("UserNotFound", "No such user.");
                u.Banned = true;
                Store.DropUser(u, false);
                return Results.Ok();
            });
            Map("GET", "/level/getlevels/{keyword}", false, c =>
            {
                string k = c.Route("keyword") ?? "";
                return Json(Store.Levels.Where(l => k == AllLevels || $"{l.OwnerName} -- {l.Name}".Contains(k, StringComparison.OrdinalIgnoreCase))
                    .Select(l => ListItem(l, c.User)).ToList());
            });
            Map("GET", "/level/{id}", false, c =>
            {
                Level l = Store.FindLevel(c.Route("id"));
                return l == null ? Error("LevelNotFound", "No such level.") : Json(l.Content ?? "");
            });
            Map("POST", "/level", true, c =>
            {
                var l = new Level { Id = Guid.NewGuid().ToString("N"), Name = c.Body.Name ?? "", Content = c.Body.Content ?? "", OwnerName = c.User.UserName };
                l.StepNumber = Solver.StepNumber(l.Content);
                Store.Levels.Add(l);
                return Json(ListItem(l, c.User));
            });
            Map("PUT", "/level", true, c =>
            {
                Level l = Store.FindLevel(c.Body.Id);
                if (l == null) return Error("LevelNotFound", "No such level.");
                if (!Allowed(c.User, l)) return Results.StatusCode(403);
                if (!string.IsNullOrEmpty(c.Body.Name)) l.Name = c.Body.Name;
                if (!string.IsNullOrEmpty(c.Body.Content))
                {
                    l.Content = c.Body.Content;
                    l.StepNumber = Solver.StepNumber(l.Content);
                    l.Ratings.Clear();
                }
                return Json(ListItem(l, c.User));
            });
            Map("DELETE", "/level/{id}", true, c =>
            {
                Level l = Store.FindLevel(c.Route("id"));
                if (l == null) return Error("LevelNotFound", "No such level.");
                if (!Allowed(c.User, l)) return Results.StatusCode(403);
                Store.Levels.Remove(l);
                return Results.Ok();
            });
            Map("POST", "/level/addrating", true, c =>
            {
                Level l = Store.FindLevel(c.Body.LevelId);
                if (l == null) return Error("LevelNotFound", "No such level.");
                l.Ratings[c.User.UserName] = c.Body.Rate;
                return Json(ListItem(l, c.User));
            });
        }

        // Reads the body (an object, a bare JSON string, or nothing) and the bearer token, then runs
        // the handler under the store's lock; 401 when the route needs a user and there is none.
        void Map(string method, string pattern, bool auth, Func<Call, IResult> handle)
        {
            app.MapMethods(pattern, new[] { method }, async (HttpContext http) =>
            {
                string text = await new StreamReader(http.Request.Body).ReadToEndAsync();
                var call = new Call { Http = http };
                try
                {
                    call.Body = text.TrimStart().StartsWith('"') ? new Body { Text = JsonSerializer.Deserialize<string>(text) }
                        : (string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<Body>(text, ReadOptions)) ?? new Body();
                }
                catch (JsonException)
                {
                    return Error("InvalidRequest", "The request body is not valid JSON.");
                }
                string header = http.Request.Headers.Authorization.ToString();
                lock (Store.Sync)
                {
                    call.User = Store.UserOf(header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null);
                    return auth && call.User == null ? Results.StatusCode(401) : handle(call);
                }
            });
        }

        void SendCode(string email, string purpose, string userName)
        {
            print($"[api] code for {email}: {Store.NewCode(email, purpose, userName).Code}");
        }

        IResult TokenAnswer(User u)
        {
            Session s = Store.NewToken(u);
            return Json(new { s.Token, s.Expiration, u.UserName, u.Admin });
        }

        static bool Allowed(User u, Level l) => u.Admin || Store.Same(u.UserName, l.OwnerName);

        static object ListItem(Level l, User caller) => new
        {
            l.Id, l.Name,
            RatingRate = l.Ratings.Count == 0 ? 0f : (float)l.Ratings.Values.Average(),
            RatingCount = l.Ratings.Count,
            l.OwnerName, l.StepNumber,
            IsPlayed = caller != null && l.Ratings.ContainsKey(caller.UserName),
        };

        static IResult Json(object value) => Results.Json(value, WriteOptions);

        // Pairs of code and description, answered as 400 [{"Code":..,"Description":..}].
        static IResult Error(params string[] pairs)
        {
            var list = Enumerable.Range(0, pairs.Length / 2).Select(i => new { Code = pairs[2 * i], Description = pairs[2 * i + 1] });
            return Results.Json(list.ToList(), WriteOptions, statusCode: 400);
        }

#pragma warning disable CS0649 // set by the JSON reader
        sealed class Body
        {
            public string UserName, Email, Password, Code, OldPassword, NewPassword, Id, Name, Content, LevelId, Text;
            public int Rate;
        }
#pragma warning restore CS0649

        sealed class Call
        {
            public HttpContext Http;
            public Body Body;
            public User User;
            public string Route(string name) => Http.Request.RouteValues[name] as string;
        }

        // Keeps the host's Ctrl+C to the host: no console lifetime for an in-process server.
        sealed class QuietLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken token) => Task.CompletedTask;
            public Task StopAsync(CancellationToken token) => Task.CompletedTask;
        }
    }
}
