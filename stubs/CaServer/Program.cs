// Stand-in for the CA's servers: its Web API (the routes CAWebApi.Client calls: api/info, api/users,
// api/request, api/certificates), its time-stamp (TSP), OCSP and CRL servers and its CMP certificate
// service for key stores (see Services.cs). Start: dotnet run --project stubs/CaServer -- --urls http://127.0.0.1:5080
// Setting (appsettings.json or --BaseUrl value): BaseUrl (empty: the first URL it listens on).
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CAWebApi.Model;
using CAWebApi.Model.Enum;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CaServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args).WaitForShutdown();
        }

        // builds, maps and starts the stand-in; the tests call this with --urls http://127.0.0.1:0
        public static WebApplication Start(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new BytesConverter()));
            var cfg = builder.Configuration;
            var ca = new Ca(Data.Load(Path.Combine(AppContext.BaseDirectory, "data.json")));
            var app = builder.Build();
            MapApi(app, ca);
            Services.Map(app, ca);
            app.Start();
            ca.BaseUrl = (string.IsNullOrEmpty(cfg["BaseUrl"]) ? app.Urls.First() : cfg["BaseUrl"]).TrimEnd('/');
            return app;
        }

        // one CA serves both algorithm names (and all three certificate types); other names are not found
        static bool Known<T>(string name, out T value) where T : struct, Enum
        {
            return Enum.TryParse(name, true, out value) && Enum.IsDefined(value);
        }

        static IResult BadRequest(Func<IResult> f)
        {
            try { return f(); }
            catch (FormatException e) { return Results.BadRequest(e.Message); }
        }

        static void MapApi(WebApplication app, Ca ca)
        {
            var info = app.MapGroup("/api/info");
            info.MapGet("servertime", () => DateTime.UtcNow);
            info.MapGet("crl/{algorithm}", (string algorithm) =>
                Known<AlgorithmType>(algorithm, out _) ? Results.Ok(ca.Crl()) : Results.NotFound());
            info.MapGet("templates", () => ca.Data.Templates.Select(t => new CertificateTemplateModel { Name = t.Name, VisibleName = t.VisibleName,
                Algorithm = t.Algorithm, KeyLength = t.KeyLength, VisibleForWeb = t.VisibleForWeb, MandatoryFields = t.MandatoryFields }).ToList());
            info.MapGet("cert/{certificateType}/{algorithm}", (string certificateType, string algorithm) =>
                Known<CaCertificateType>(certificateType, out var type) && Known<AlgorithmType>(algorithm, out _)
                    ? Results.Ok(ca.CaCertificate(type).RawData) : Results.NotFound());

            var users = app.MapGroup("/api/users");
            users.MapGet("", (HttpRequest q) => ca.Data.Users.Select(u => u.User).Where(u => Matches(u, q)).ToList());
            users.MapGet("totalnumber", (HttpRequest q) => ca.Data.Users.Count(u => Matches(u.User, q)));
            users.MapGet("{userId:int}", (int userId) => ca.Data.User(userId) is UserRecord u ? Results.Ok(u.User) : Results.NotFound());
            users.MapPost("authenticate", (UserLoginModel login) =>
                ca.Data.User(login.UserId) is UserRecord u && u.Password == login.Password ? Results.Ok(u.User) : Results.Unauthorized());
            users.MapGet("{userId:int}/certificates", (int userId) =>
                ca.Data.User(userId) == null ? Results.NotFound() : Results.Ok(ca.Certificates(c => c.Model.UserId == userId)));
            users.MapGet("{userId:int}/orders", (int userId) =>
            {
                var u = ca.Data.User(userId);
                if (u == null) return Results.NotFound();
                var certs = ca.Certificates(c => c.Model.UserId == userId);
                return Results.Ok(u.Orders.Select(o => ca.Data.Template(o.TemplateName) is TemplateRecord t ? new OrderModel
                {
                    OrderId = o.OrderId, TemplateName = t.Name, TemplateVisibleName = t.VisibleName, Algorithm = Enum.Parse<AlgorithmType>(t.Algorithm, true),
                    KeyLength = t.KeyLength, TemplateVisibleForWeb = t.VisibleForWeb, RequestExists = ca.RequestExists(userId, t.Name),
                    CertificateExists = certs.Any(c => c.TemplateName == t.Name)
                } : o).ToList());
            });

            var request = app.MapGroup("/api/request");
            request.MapGet("{requestWebId:int}/RequestStatus", (int requestWebId) => ca.Find(requestWebId)?.Status ?? RequestStatus.NotFound);
            request.MapGet("{requestWebId:int}/certificate", (int requestWebId) =>
                ca.Find(requestWebId)?.Certificate is Issued c ? Results.Ok(c.Model) : Results.NotFound());
            request.MapGet("pending/{requestWebId:int}/template", (int requestWebId) =>
                ca.Find(requestWebId) is Request r && r.Pending ? Results.Ok(r.TemplateName) : Results.NotFound());
            request.MapPost("CreatePendingRequest", (PendingRequestModel m) => BadRequest(() => Results.Ok(ca.Pending(m).Id)));
            request.MapPost("CreateRegisteredRequest", (RequestModel m) => BadRequest(() => Results.Ok(ca.Register(m).Id)));
            request.MapPost("CreateRevocationRequest", (RequestModel m) => BadRequest(() => Results.Ok(ca.Revoke(m).Id)));

            var certificates = app.MapGroup("/api/certificates");
            certificates.MapGet("publickeyid/{publickeyid}", (string publickeyid) =>
                ca.Certificates(c => string.Equals(c.Model.PublicKeyIdentifier, publickeyid.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)));
            certificates.MapGet("serialnumber/{serialnumber}", (string serialnumber) =>
                ca.Certificates(c => c.Model.SerialNumber == serialnumber.Replace(" ", "").ToUpperInvariant().TrimStart('0')));
            certificates.MapPost("ChangeStatus", (ChangeCertificateStatusModel m) => ca.ChangeStatus(m) is int id && id > 0 ? Results.Ok(id) : Results.BadRequest());
        }

        // the users' query: every filter given must be part of the user's field (case ignored)
        static bool Matches(UserModel u, HttpRequest q)
        {
            foreach (var p in typeof(UserModel).GetProperties())
            {
                string want = q.Query[p.Name.ToLowerInvariant()];
                if (string.IsNullOrEmpty(want)) continue;
                var have = Convert.ToString(p.GetValue(u));
                bool ok = p.PropertyType == typeof(int) ? have == want : have != null && have.Contains(want, StringComparison.OrdinalIgnoreCase);
                if (!ok) return false;
            }
            return true;
        }
    }

    // byte[] read as RestSharp's JSON writes it (an array of numbers), written as base64 (what Newtonsoft reads)
    public class BytesConverter : JsonConverter<byte[]>
    {
        public override byte[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var bytes = new System.Collections.Generic.List<byte>();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray) bytes.Add(reader.GetByte());
            return bytes.ToArray();
        }

        public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
        {
            writer.WriteBase64StringValue(value);
        }
    }
}
