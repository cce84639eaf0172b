namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Obfuscation of a protocol. The first name of each value is the one the "Obfuscations" setting
/// and the remote config hold ('-' written as '_'), which Enum.TryParse reads and ToString gives back:
/// with at most 32 names declared in order of value, ToString gives each value's first name;
/// the numbers are what VpnProtocolExtensions.SupportsObfuscation checks. The other names stand
/// for the same values.
/// </summary>
public enum VpnObfuscation
{
   tls_crypt = 0, TlsCrypt = tls_crypt, BasicObfus_1 = tls_crypt,
   tls_crypt_v2 = 1, TlsCryptV2 = tls_crypt_v2, BasicObfus_2 = tls_crypt_v2,
   xor_patch = 2, XorPatch = xor_patch, Chameleon_1 = xor_patch,
   pure_ws = 3, Wss = pure_ws, PureWSObfus = pure_ws,
   chameleon_2 = 4, Chameleon_2 = chameleon_2, Chameleon2 = chameleon_2, XorPatchV2 = chameleon_2, Stealth = chameleon_2,
   awg2 = 5, Awg2 = awg2, Awg = awg2,
   awg2_single = 6, Awg2_Single = awg2_single,
   awg2s4 = 7, Awg2S4 = awg2s4,
   awg3 = 8, Awg3 = awg3,
   vless = 9, Vless = vless,
   reality = 10, Reality = reality,
}
