// Stand-in for the vendor's packaging tool and licensing API, which cannot be had here.
//   keygen <dir>                                       makes the stand-in keys
//   seal <RFP1|RFP2> <product> <version> <in> <out>    seals a file with payload.key
// Keys are read from $RF_LICENSE_KEYS, else stubs/keys.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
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
        Console.Error.WriteLine("usage: keygen <dir> | seal <RFP1|RFP2> <product> <version> <in> <out>");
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
}
