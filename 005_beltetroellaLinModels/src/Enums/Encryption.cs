namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// OpenVPN data cipher; the "Encryption" setting stores it as a byte. The name with '_' turned
/// into '-' is the cipher's OpenVPN name. Aes_256_Cbc stands for the same value as AES_256_CBC.
/// </summary>
public enum Encryption : byte
{
   None = 0,
   AES_256_CBC,
   AES_128_CBC,
   AES_256_GCM,
   AES_128_GCM,
   BF_CBC,

   Aes_256_Cbc = AES_256_CBC
}
