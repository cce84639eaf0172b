/*
 * Holds onboarding slides for each scenario, each slide made of an image resource key and Russian
 * and English text. LoadDrawingImages turns this data into two public per-scenario lists:
 * DrawingImages looked up in application resources, and texts in the current language. The lists
 * stay empty until that method runs. It needs a running WPF Application with its resources loaded,
 * and it must be called again after a language change to refresh the texts.
 */
using System;
using System.Collections.Generic;
using beltetro.ellaLin.Infrastructure.Models.Enums;
using beltetro.ellaLin.Models;
using System.Windows;
using System.Windows.Media;

namespace beltetro.ellaLin.Infrastructure.Helpers;

public class Constants
{
    /// <summary>
    /// Every scenario key used in _onboardingData must appear here, because LoadDrawingImages
    /// indexes this dictionary directly and a missing key throws KeyNotFoundException.
    /// </summary>
    public readonly Dictionary<Scenarios, List<DrawingImage>> _categoriesImages = new()
    {
        { Scenarios.Resources, [] },
        { Scenarios.Games, [] },
        { Scenarios.Shopping, [] },
        { Scenarios.Work, [] },
        { Scenarios.Security, [] },
    };

    /// <summary>
    /// Gets one text per slide. Images are added only when the resource is found, so the two lists
    /// can differ in length and index. For example, if the second Security image were missing,
    /// images would hold 4 entries and texts 5, and images[1] would pair with texts[2].
    /// </summary>
    public readonly Dictionary<Scenarios, List<string>> _categoriesTexts = new()
    {
        { Scenarios.Resources, [] },
        { Scenarios.Games, [] },
        { Scenarios.Shopping, [] },
        { Scenarios.Work, [] },
        { Scenarios.Security, [] },
    };

    /// <summary>
    /// Slides are shown in list order: Security has 5, Work 4, Shopping 3, Games 3 and Resources 4.
    /// Each ImageKey must name a DrawingImage in Application.Current.Resources, and the \r\n
    /// sequences are the line breaks shown in the text.
    /// </summary>
    private readonly Dictionary<Scenarios, List<OnboardingStep>> _onboardingData = new()
    {
        [Scenarios.Security] =
        [
            new()
            {
                ImageKey = "OnboardingCatCountriesImage",
                TextRu = "Подключайтесь\r\nк оптимальному серверу\r\nили выбирайте вручную",
                TextEn = "Connect to the optimal server\r\nor choose one manually"
            },
            new()
            {
                ImageKey = "OnboardingCatIconsImage",
                TextRu = "Гибко настраивайте\r\nзащиту – выбирайте протоколы шифрования и подключения",
                TextEn = "Configure your protection\r\nflexibly – choose encryption and connection protocols"
            },
            new()
            {
                ImageKey = "OnboardingCatShrederImage",
                TextRu = "Мы не храним ваши личные\r\nданные и информацию\r\nпро активность в сети",
                TextEn = "We don’t store your personal\r\ndata or internet activity"
            },
            new()
            {
                ImageKey = "CatWithLaptopImage",
                TextRu = "Пользуйтесь на 5\r\nваших устройствах\r\nс одной подпиской",
                TextEn = "Use on up to 5\r\nof your devices\r\nwith one subscription"
            },
            new()
            {
                ImageKey = "CatBehindLaptopImage",
                TextRu = "Пишите в поддержку\r\nв любое время – вам помогут\r\nреальные люди",
                TextEn = "Contact support\r\nany time — real people\r\nare here to help"
            }
        ],
        [Scenarios.Work] =
        [
            new()
            {
                ImageKey = "WorkCatSlidingCountryBallsImage",
                TextRu = "Подключайтесь к оптимальному\r\nсерверу или выбирайте вручную. Арендуйте личный IP-адрес",
                TextEn = "Connect to the optimal server\r\nor choose manually. Rent a dedicated IP address"
            },
            new()
            {
                ImageKey = "WorkCatWithWiresImage",
                TextRu = "Используйте Kill-switch для отключения интернета, если VPN выключится.\r\nЭто не раскроет ваш IP-адрес",
                TextEn = "Use Kill-switch to disconnect\r\nfrom the internet if VPN stops.\r\nYour IP will remain hidden"
            },
            new()
            {
                ImageKey = "CatWithLaptopImage",
                TextRu = "Пользуйтесь на 5\r\nваших устройствах\r\nс одной подпиской",
                TextEn = "Use on up to 5\r\ndevices with one subscription"
            },
            new()
            {
                ImageKey = "CatBehindLaptopImage",
                TextRu = "Пишите в поддержку\r\nв любое время – вам помогут\r\nреальные люди",
                TextEn = "Reach out to support\r\nany time — real people will help"
            }
        ],
        [Scenarios.Shopping] =
        [
            new()
            {
                ImageKey = "ShoppingCatSlidingCountryBalls",
                TextRu = "Подключайтесь в одно касание\r\nили выбирайте сервер вручную, чтобы\r\n найти выгодные предложения",
                TextEn = "Connect in one tap\r\nor choose a server manually\r\nto find better deals"
            },
            new()
            {
                ImageKey = "CatWithLaptopImage",
                TextRu = "Пользуйтесь на 5\r\nваших устройствах\r\nс одной подпиской",
                TextEn = "Use on 5 of your devices\r\nwith a single subscription"
            },
            new()
            {
                ImageKey = "CatBehindLaptopImage",
                TextRu = "Пишите в поддержку\r\nв любое время – вам помогут\r\nреальные люди",
                TextEn = "Contact our support\r\nat any time — real people\r\nwill help you"
            }
        ],
        [Scenarios.Games] =
        [
            new()
            {
                ImageKey = "GamesCatWithGamepadImage",
                TextRu = "Подключайтесь в одно касание\r\nи играйте в онлайн-игры\r\nс низким пингом",
                TextEn = "Connect in one tap\r\nand play online games\r\nwith low ping"
            },
            new()
            {
                ImageKey = "CatWithLaptopImage",
                TextRu = "Пользуйтесь на 5\r\nваших устройствах\r\nс одной подпиской",
                TextEn = "Use on 5 devices\r\nwith one subscription"
            },
            new()
            {
                ImageKey = "CatBehindLaptopImage",
                TextRu = "Пишите в поддержку\r\nв любое время – вам помогут\r\nреальные люди",
                TextEn = "Message support any time —\r\nreal humans will help"
            }
        ],
        [Scenarios.Resources] =
        [
            new()
            {
                ImageKey = "ResourcesCatTypingImage",
                TextRu = "Подключайтесь в одно касание\r\nи смотрите видео в высоком качестве или серфите без перерыва",
                TextEn = "Connect in one tap\r\nand stream HD video\r\nor surf without interruptions"
            },
            new()
            {
                ImageKey = "CatWithLaptopImage",
                TextRu = "Пользуйтесь на 5\r\nваших устройствах\r\nс одной подпиской",
                TextEn = "Use on 5 devices\r\nwith a single subscription"
            },
            new()
            {
                ImageKey = "OnboardingCatShrederImage",
                TextRu = "Мы не храним ваши личные\r\nданные и информацию\r\nпро активность в сети",
                TextEn = "We don’t store your personal\r\ndata or browsing activity"
            },
            new()
            {
                ImageKey = "CatBehindLaptopImage",
                TextRu = "Пишите в поддержку\r\nв любое время – вам помогут\r\nреальные люди",
                TextEn = "Message our support\r\nany time — real people\r\nwill respond"
            }
        ]
    };

    /// <summary>
    /// Filled once by Enum.GetValues when the type is initialised, in the enum's numeric order.
    /// </summary>
    public static Array ScenariosArray = Enum.GetValues(typeof(Scenarios));

    /// <summary>
    /// Walks every scenario in _onboardingData. For each slide it adds the image, if present, and
    /// the text in the current language to the per-scenario lists.
    /// </summary>
    public void LoadDrawingImages()
    {
        foreach (KeyValuePair<Scenarios, List<OnboardingStep>> category in _onboardingData)
        {
            // Clearing first makes repeated calls replace the lists. Without it, a second call
            // would leave 10 Security texts instead of 5.
            _categoriesImages[category.Key].Clear();
            _categoriesTexts[category.Key].Clear();

            foreach (OnboardingStep step in category.Value)
            {
                // The resource indexer returns null for an unknown key, so a missing or
                // non-DrawingImage resource is skipped without an error.
                if (Application.Current.Resources[step.ImageKey] is DrawingImage img)
                {
                    _categoriesImages[category.Key].Add(img);
                }

                // The stored language is stripped of surrounding double quotes and compared with
                // "en" ignoring case. For example, "\"EN\"" selects English, while any other value
                // such as "ru" or "de" selects Russian.
                string text = beltetro.ellaLin.Properties.Settings.Default.CurrentLanguage.Trim('"').Equals("en", StringComparison.OrdinalIgnoreCase)
                    ? step.TextEn
                    : step.TextRu;

                _categoriesTexts[category.Key].Add(text);
            }
        }
    }
}
