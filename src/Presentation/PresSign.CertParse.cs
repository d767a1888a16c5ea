/*
 * Reads one certificate of a signature chain: an object in the atoi-cert-1 format with its id,
 * kind, name, 32-byte public key, validity window, issuer id and 64-byte signature. Anything
 * missing or malformed is refused as sig_format.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Presentation;

public static partial class PresSign
{
    private static Cert ParseCert(JsonNode node, string where)
    {
        if (node is not JsonObject o) throw new Bad("sig_format", where + "がオブジェクトではありません");
        if (Str(o, "format", where) != CertFormat)
            throw new Bad("sig_format", $"{where}の形式が違います（{Str(o, "format", where)}、読めるのは {CertFormat}）");
        return new Cert(Str(o, "id", where), Str(o, "kind", where), Str(o, "name", where),
            B64(o, "public_key", 32, where), Time(o, "not_before", where), Time(o, "not_after", where),
            Str(o, "issuer", where), B64(o, "signature", 64, where));
    }
}
