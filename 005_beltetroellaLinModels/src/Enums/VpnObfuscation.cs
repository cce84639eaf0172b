namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Obfuscation of a protocol. The first name of each value is the one the "Obfuscations" setting
/// and the remote config hold ('-' written as '_'), which Enum.TryParse reads (ToString of a value with several names
/// may give any of them);
/// the numbers are what VpnProtocolExtensions.SupportsObfuscation checks. The other names stand
/// for the same values.
/// </summary>
public enum VpnObfuscation
{
   tls_crypt = 0,
   tls_crypt_v2 = 1,
   xor_patch = 2,
   pure_ws = 3,
   chameleon_2 = 4,
   awg2 = 5,
   awg2_single = 6,
   awg2s4 = 7,
   awg3 = 8,
   vless = 9,
   reality = 10,

   TlsCrypt = tls_crypt,
   BasicObfus_1 = tls_crypt,
   TlsCryptV2 = tls_crypt_v2,
   BasicObfus_2 = tls_crypt_v2,
   XorPatch = xor_patch,
   Chameleon_1 = xor_patch,
   Wss = pure_ws,
   PureWSObfus = pure_ws,
   Chameleon_2 = chameleon_2,
   Chameleon2 = chameleon_2,
   XorPatchV2 = chameleon_2,
   Stealth = chameleon_2,
   Awg2 = awg2,
   Awg = awg2,
   Awg2_Single = awg2_single,
   Awg2S4 = awg2s4,
   Awg3 = awg3,
   Vless = vless,
   Reality = reality
}
