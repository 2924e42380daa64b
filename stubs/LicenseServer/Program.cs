// Stand-in for the vendor's packaging tool and licensing API, which cannot be had here.
//   keygen <dir>                                       makes the stand-in keys
//   seal <RFP1|RFP2> <product> <version> <in> <out>    seals a file with payload.key
//   serve <port>                                       the licensing API on 127.0.0.1:<port>; it
//                                                      refuses every licence, signing the refusal
// Keys are read from $RF_LICENSE_KEYS, else stubs/keys.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrabeVia.License;
using Newtonsoft.Json;

public static class Program
{
    private static string KeyFolder => Environment.GetEnvironmentVariable("RF_LICENSE_KEYS") ?? "stubs/keys";

    public static int Main(string[] args)
    {
        string command = args.Length > 0 ? args[0] : "";
        if (command == "keygen" && args.Length == 2)
        {
            using RSA rsa = RSA.Create(2048);
            Directory.CreateDirectory(args[1]);
            File.WriteAllText(Path.Combine(args[1], "signing-key.xml"), rsa.ToXmlString(true));
            File.WriteAllText(Path.Combine(args[1], "public-verification-key.xml"), rsa.ToXmlString(false));
            File.WriteAllText(Path.Combine(args[1], "payload.key"), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            return 0;
        }
        if (command == "seal" && args.Length == 6)
        {
            File.WriteAllText(args[5], Seal(args[1], args[2], args[3], File.ReadAllText(args[4])));
            return 0;
        }
        if (command == "serve" && args.Length == 2)
        {
            using HttpListener listener = Serve(int.Parse(args[1]), Console.WriteLine);
            Console.WriteLine("Licensing stand-in listening on http://127.0.0.1:" + args[1] + "/api/v1/licenses");
            Thread.Sleep(Timeout.Infinite);
        }
        Console.Error.WriteLine("usage: keygen <dir> | seal <RFP1|RFP2> <product> <version> <in> <out> | serve <port>");
        return 2;
    }

    /// <summary>
    /// HEADER.IV.CIPHERTEXT.MAC, each part base64, as CryptoSupport.InspectPayload reads it.
    /// </summary>
    private static string Seal(string format, string product, string version, string text)
    {
        byte[] payloadKey = Convert.FromBase64String(File.ReadAllText(Path.Combine(KeyFolder, "payload.key")).Trim());
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        byte[] plain = Encoding.UTF8.GetBytes(text);
        string header = JsonConvert.SerializeObject(new ProtectedPayloadMetadata { Format = format, ProductSlug = product, Version = version });
        using Aes aes = CryptoSupport.CreateAes(payloadKey, product, version, iv);
        using ICryptoTransform encryptor = aes.CreateEncryptor();
        string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(header)) + "." + Convert.ToBase64String(iv) + "." +
            Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
        return body + "." + Convert.ToBase64String(CryptoSupport.ComputeMac(payloadKey, product, body));
    }

    /// <summary>
    /// Answers POST /api/v1/licenses/activate and /heartbeat with a signed refusal that echoes the
    /// request's product, installation and request ids; a body it cannot read gets an unsigned error.
    /// </summary>
    public static HttpListener Serve(int port, Action<string> log)
    {
        string signingKey = File.ReadAllText(Path.Combine(KeyFolder, "signing-key.xml"));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(context, signingKey, log);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string signingKey, Action<string> log)
    {
        string path = context.Request.Url.AbsolutePath;
        RuntimeLicenseRequest request = null;
        try { request = JsonConvert.DeserializeObject<RuntimeLicenseRequest>(new StreamReader(context.Request.InputStream).ReadToEnd()); }
        catch (JsonException) { }
        var answer = new RuntimeLicenseResponse { Code = "not_found", Message = "No such endpoint." };
        context.Response.StatusCode = 404;
        if (context.Request.HttpMethod == "POST" && (path == "/api/v1/licenses/activate" || path == "/api/v1/licenses/heartbeat"))
        {
            context.Response.StatusCode = 400;
            answer = new RuntimeLicenseResponse { Code = "bad_request", Message = "The request body could not be read." };
            if (!string.IsNullOrWhiteSpace(request?.ProductSlug))
            {
                log(path + " " + request.ProductSlug + " " + request.InstalledVersion + " installation " + request.InstallationId + " request " + request.RequestId);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                answer = new RuntimeLicenseResponse
                {
                    Code = "license_refused",
                    Message = "The licence key for " + request.ProductSlug + " was refused by the licensing service.",
                    ProductSlug = request.ProductSlug,
                    InstallationId = request.InstallationId,
                    RequestId = request.RequestId,
                    IssuedAtUnix = now,
                    ExpiresAtUnix = now + 300
                };
                using RSA rsa = RSA.Create();
                rsa.FromXmlString(signingKey);
                answer.Signature = Convert.ToBase64String(rsa.SignData(CryptoSupport.SignedBytes(answer), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                context.Response.StatusCode = 403;
            }
        }
        byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
