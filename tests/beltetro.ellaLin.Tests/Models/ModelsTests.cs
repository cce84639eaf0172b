using System.Text.Json;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Settings;
using Xunit;

namespace beltetro.ellaLin.Tests.Models;

public class ModelsTests
{
   private record Numbers(
      [property: System.Text.Json.Serialization.JsonConverter(typeof(FlexibleIntConverter))] int I,
      [property: System.Text.Json.Serialization.JsonConverter(typeof(FlexibleLongConverter))] long L);

   [Theory]
   [InlineData("{\"I\":42,\"L\":5000000000}")]
   [InlineData("{\"I\":\"42\",\"L\":\"5000000000\"}")]
   public void FlexibleConverters_ReadNumbersAndNumericStrings(string json)
   {
      var n = JsonSerializer.Deserialize<Numbers>(json)!;
      Assert.Equal(42, n.I);
      Assert.Equal(5000000000L, n.L);
      Assert.Equal("{\"I\":42,\"L\":5000000000}", JsonSerializer.Serialize(n));
   }

   [Theory]
   [InlineData("{\"I\":\"4.2\",\"L\":1}")]
   [InlineData("{\"I\":1,\"L\":\"abc\"}")]
   [InlineData("{\"I\":null,\"L\":1}")]
   public void FlexibleConverters_RejectBadValues(string json)
   {
      Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Numbers>(json));
   }

   [Fact]
   public void ActivationCode_ReadsActivatedFromStringAndShowsLargestUnit()
   {
      var code = JsonSerializer.Deserialize<ActivationCode>("{\"code\":\"A1\",\"activated\":\"1700000000\"}")!;
      Assert.True(code.IsActivated);
      Assert.Equal("A1", code.ToString());
      Assert.False(JsonSerializer.Deserialize<ActivationCode>("{\"activated\":0}")!.IsActivated);

      Assert.Equal("2 days", code.GetTimeRemainingString(TimeSpan.FromDays(2.9)));
      Assert.Equal("1 day", code.GetTimeRemainingString(TimeSpan.FromDays(1)));
      Assert.Equal("1 hrs.", code.GetTimeRemainingString(TimeSpan.FromMinutes(90)));
      Assert.Equal(string.Empty, code.GetTimeRemainingString(TimeSpan.FromSeconds(59)));
      Assert.Equal(string.Empty, code.GetTimeRemainingString(TimeSpan.FromDays(-1)));
   }

   [Fact]
   public void TariffModel_BuildsMonthlyPriceOnlyForLongerPlans()
   {
      SettingsProvider.Instance.SetSetting("CurrentLanguage", "en");
      SettingsProvider.Instance.SetSetting("Region", "ru");

      var year = new TariffModel { Days = 365, Rub = 3000, TitleEn = "Year", TitleRu = "Год" };
      year.UpdateDisplayTexts("ru");
      Assert.Equal("Год", year.Title);
      Assert.Equal("250 ₽ / мес", year.Price);
      Assert.Equal("3000 ₽", year.TotalPrice);

      var month = new TariffModel { Days = 30, Rub = 299 };
      month.UpdateDisplayTexts("en");
      Assert.Equal(string.Empty, month.Price);
      Assert.Equal("299 ₽", month.TotalPrice);
   }

   [Fact]
   public void VpnProtocol_WireNamesParseAndPrintAsStoredValues()
   {
      Assert.Equal(255, (byte)VpnProtocol.Auto);
      Assert.Equal(VpnProtocol.Automatic, (VpnProtocol)255);
      Assert.True(Enum.TryParse("ovpn_udp", true, out VpnProtocol udp));
      Assert.Equal(VpnProtocol.OpenVPN, udp);
      Assert.True(Enum.TryParse("WG", true, out VpnProtocol wg));
      Assert.Equal(VpnProtocol.WireGuard, wg);
      Assert.NotEqual(VpnProtocol.WireGuard, VpnProtocol.AmneziaWG);
   }

   [Fact]
   public void SupportedObfuscations_HoldTheDefaultAutoConnectEntries()
   {
      // The built-in auto-connect priority list: protocol and obfuscation names as the remote
      // config writes them.
      (string protocol, string obfuscation)[] entries =
         [("ovpn_udp", "chameleon-2"), ("wg", "awg2s4"), ("xray", "vless"), ("ovpn_tcp", "pure-ws")];
      foreach (var (protocol, obfuscation) in entries)
      {
         var p = Enum.Parse<VpnProtocol>(protocol, true);
         var o = Enum.Parse<VpnObfuscation>(obfuscation.Replace('-', '_'), true);
         Assert.Contains(o.ToString(), Constants.SupportedObfuscations[p]);
      }
   }
}
