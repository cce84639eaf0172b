using beltetro.ellaLin.Core.Providers;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace beltetro.ellaLin.Controls;

/// <summary>
/// Представляет собой элемент управления для воспроизведения анимированной последовательности PNG-<br/>
/// изображений, используя оптимизированный алгоритм кеширования.
/// </summary>
/// <value>
/// <para>Путь к папке: кеширование использует ключ из полного <see cref="AnimatedPngSequenceControl.FolderPath" /> <br/>
/// Источник изображений извлекается из ресурсов приложения из свойства <see cref="AnimatedPngSequenceControl.FolderPath" />, <br/>
/// который соответствует пути <c>pack://application:,,,/{FolderPath}/</c>.</para>
/// <para>Имена файлов: Каждый кадр ожидается в формате PNG с именем, содержащим цифры, что позволяет указать <br/>
/// последовательность. (Например, "0000.png", "0001.png", "0002.png" и т. д.).
/// </para>
/// <para>Последовательность воспроизведения управляется через свойства «FramesCount» и «IsPlaying». <br/>
/// Скорость анимации контролируется свойством «Fps» (кадров в секунду). Цикл может повторяться бесконечно </para>
/// <para>(настройка через свойство «RepeatForever»).</para>
/// <para>Оптимизация памяти: Свойство "ReleaseFramesWhenHidden" позволяет контролировать освобождение <br/>
/// кадров из памяти, когда элемент управления становится невидимым, что полезно для оптимизации использования памяти <br/>
/// в приложениях с множеством анимированных элементов.</para>
/// <para><see cref="AnimatedPngSequenceControl.DisplaySingleFrame"/> позволяет показать только один кадр<br/>
/// выбранный <see cref="AnimatedPngSequenceControl.SingleFrameIndex"/></para>
/// </value>
/// <example>Как использовать
/// <para>Пример:</para>
/// <para><c>&lt;statics:AnimatedPngSequenceControl x:Name="_animHorizontalTabSwitcher" <br/>
///   FolderPath="Items/Anim/Buttons/HorizontalTabSwitcherActive" <br/>
///   FramesCount="10" <br/>
///   Fps="60" <br/>
///   ReleaseFramesWhenHidden="False" /&gt;<br/></c></para>
/// <para><c>&lt;statics:AnimatedPngSequenceControl x:Name="_animOutbound" <br/>
///   Height="28"&gt; <br/>
///   &lt;statics:AnimatedPngSequenceControl.FolderPath&gt; <br/>
///     &lt;MultiBinding Converter="{StaticResource OutBoundConverter}" <br/>
///       Mode="OneWay"&gt; <br/>
///       &lt;Binding Path="Connection.Status" /> <br/>
///       &lt;Binding Path="Connection.ConnectionTypeMode" /> <br/>
///     &lt;/MultiBinding> <br/>
///   &lt;/statics:AnimatedPngSequenceControl.FolderPath&gt; <br/>
///   &lt;statics:AnimatedPngSequenceControl.FramesCount> <br/>
///     &lt;MultiBinding Converter="{StaticResource FrameConverter}" <br/>
///       Mode="OneWay"> <br/>
///       &lt;Binding Path="Connection.Status" /> <br/>
///       &lt;Binding Path="Connection.ConnectionTypeMode" /> <br/>
///     &lt;/MultiBinding> <br/>
///   &lt;/statics:AnimatedPngSequenceControl.FramesCount> <br/>
///   &lt;statics:AnimatedPngSequenceControl.IsPlaying> <br/>
///     &lt;MultiBinding Converter="{StaticResource IsPlayConverter}" <br/>
///       Mode="OneWay"> <br/>
///       &lt;Binding RelativeSource="{RelativeSource AncestorType={x:Type statics:AnimatedTabSwitcher}}" <br/>
///         Path="HorizontalBarHover" /> <br/>
///       &lt;Binding RelativeSource="{RelativeSource AncestorType={x:Type statics:AnimatedTabSwitcher}}" <br/>
///         Path="ActiveBarMouseHover" /> <br/>
///       &lt;Binding RelativeSource="{RelativeSource AncestorType={x:Type statics:AnimatedTabSwitcher}}" <br/>
///         Path="IsActive" /> <br/>
///     &lt;/MultiBinding> <br/>
///   &lt;/statics:AnimatedPngSequenceControl.IsPlaying> <br/>
///   &lt;statics:AnimatedPngSequenceControl.Fps> <br/>
///     &lt;MultiBinding Converter="{StaticResource FpsConverter}" <br/>
///       Mode="OneWay"> <br/>
///       &lt;Binding Path="Connection.Status" /> <br/>
///       &lt;Binding Path="Connection.ConnectionTypeMode" /> <br/>
///     &lt;/MultiBinding> <br/>
///   &lt;/statics:AnimatedPngSequenceControl.Fps> <br/>
///   &lt;statics:AnimatedPngSequenceControl.FramesCount> <br/>
///     &lt;MultiBinding Converter="{StaticResource FrameConverter}" <br/>
///       Mode="OneWay"> <br/>
///       &lt;Binding Path="Connection.Status" /> <br/>
///       &lt;Binding Path="Connection.ConnectionTypeMode" /> <br/>
///     &lt;/MultiBinding> <br/>
///   &lt;/statics:AnimatedPngSequenceControl.FramesCount> <br/>
/// &lt;/statics:AnimatedPngSequenceControl> <br/>
/// </c></para>
/// </example>
public class AnimatedPngSequenceControl : Image
{
    #region Dependency Properties

    public static readonly DependencyProperty FpsProperty =
        DependencyProperty.Register(nameof(Fps), typeof(int),
            typeof(AnimatedPngSequenceControl),
            new PropertyMetadata(60, OnFpsChanged));

    public static readonly DependencyProperty RepeatForeverProperty =
        DependencyProperty.Register(nameof(RepeatForever), typeof(bool),
            typeof(AnimatedPngSequenceControl),
            new PropertyMetadata(true));

    public static readonly DependencyProperty ReleaseFramesWhenHiddenProperty =
        DependencyProperty.Register(nameof(ReleaseFramesWhenHidden), typeof(bool),
            typeof(AnimatedPngSequenceControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty DisplaySingleFrameProperty =
        DependencyProperty.Register(nameof(DisplaySingleFrame), typeof(bool),
            typeof(AnimatedPngSequenceControl),
            new PropertyMetadata(false, OnDisplaySingleFrameChanged));

    public static readonly DependencyProperty SingleFrameIndexProperty =
        DependencyProperty.Register(nameof(SingleFrameIndex), typeof(int),
            typeof(AnimatedPngSequenceControl),
            new PropertyMetadata(0, OnSingleFrameIndexChanged));

    /// <summary>
    /// Идентификатор зависимости для свойства последовательности кадров PNG, <br/>
    /// которые используются в анимации
    /// </summary>
    public static readonly DependencyProperty FolderPathProperty =
        DependencyProperty.Register(nameof(FolderPath), typeof(string),
            typeof(AnimatedPngSequenceControl),
            new PropertyMetadata(string.Empty, OnFolderPathChanged));

    public static readonly DependencyProperty IsPlayingProperty =
        DependencyProperty.Register(nameof(IsPlaying), typeof(bool),
            typeof(AnimatedPngSequenceControl),
            new PropertyMetadata(false, OnIsPlayingPropertyChanged));

    public static readonly DependencyProperty FramesCountProperty =
        DependencyProperty.Register(nameof(FramesCount), typeof(int),
            typeof(AnimatedPngSequenceControl),
            new PropertyMetadata(0, OnFramesCountChanged));

    #endregion

    #region Dependency Properties redeclaration

    /// <summary>
    /// Элемент управления — <see cref="Image"/>. Количество кадров в анимации
    /// </summary>
    public int FramesCount
    {
        get => (int)GetValue(FramesCountProperty);
        set => SetValue(FramesCountProperty, value);
    }

    /// <summary>
    /// Элемент управления — <see cref="Image"/>. Определяет, нужно ли воспроизводить анимацию
    /// </summary>
    public bool IsPlaying
    {
        get => (bool)GetValue(IsPlayingProperty);
        set => SetValue(IsPlayingProperty, value);
    }

    /// <summary>
    /// Путь к папке: кеширование использует ключ из полного <see cref="FolderPath"/> <br/>
    /// Источник изображений извлекается из ресурсов приложения из свойства <see cref="FolderPath"/>, <br/>
    /// который соответствует пути <c>pack://application:,,,/{FolderPath}/</c>.
    /// </summary>
    public string FolderPath
    {
        get => (string)GetValue(FolderPathProperty);
        set => SetValue(FolderPathProperty, value);
    }

    /// <summary>
    /// Количество кадров в секунду
    /// </summary>
    public int Fps
    {
        get => (int)GetValue(FpsProperty);
        set => SetValue(FpsProperty, value);
    }

    /// <summary>
    /// Должна ли анимация повторяться бесконечно
    /// </summary>
    public bool RepeatForever
    {
        get => (bool)GetValue(RepeatForeverProperty);
        set => SetValue(RepeatForeverProperty, value);
    }

    /// <summary>
    /// Указывает, следует ли освобождать кадры из памяти, когда элемент управления невидим
    /// </summary>
    /// <remarks>Когда элемент управления является видимым, кадры загружаются в память (и кэшируются <br/>
    /// для эффекта срабатывания контроллера повторно: при появлении видимости анимации не "проигрываются" <br/>
    /// заново, продолжаются с того же кадра).</remarks>
    public bool ReleaseFramesWhenHidden
    {
        get => (bool)GetValue(ReleaseFramesWhenHiddenProperty);
        set => SetValue(ReleaseFramesWhenHiddenProperty, value);
    }

    /// <summary>
    /// <para>Если значение равно <a href="https://learn.microsoft.com/ru-ru/dotnet/csharp/language-reference/builtin-types/bool"><c>true</c></a>, <br/>
    /// отображается только кадр, указанный в свойстве <see cref="SingleFrameIndex"/></para>
    /// </summary>
    public bool DisplaySingleFrame
    {
        get => (bool)GetValue(DisplaySingleFrameProperty);
        set => SetValue(DisplaySingleFrameProperty, value);
    }

    /// <summary>
    /// Позволяет изменить индекс кадра, если свойство <see cref = "DisplaySingleFrame" /> установлено.
    /// </summary>
    public int SingleFrameIndex
    {
        get => (int)GetValue(SingleFrameIndexProperty);
        set => SetValue(SingleFrameIndexProperty, value);
    }

    #endregion

    // Кэш для предзагруженных кадров (статический для всех экземпляров)
    // Ключ: FolderPath + FramesCount + DisplaySingleFrame + SingleFrameIndex
    private static readonly Dictionary<string, List<WriteableBitmap>> _framesCache = [];
    private static readonly SemaphoreSlim _cacheSemaphore = new(1, 1);
    private readonly List<WriteableBitmap> _framesBitmaps = [];
    private readonly SemaphoreSlim _loadingSemaphore = new(1, 1);
    private readonly int _bytesPerPixel = 4; // BGRA32

    private int _currentFrame;
    private int _frameHeight;
    private int _frameWidth;
    private WriteableBitmap? _currentBitmap;
    private CancellationTokenSource? _loadCancellationTokenSource;
    private string _cacheKey = string.Empty;
    private bool _isLoaded;
    private bool _isLoading;
    private DispatcherTimer? _timer;

    public AnimatedPngSequenceControl()
    {
        Loaded += OnLoaded;
        IsVisibleChanged += OnIsVisibleChanged;
        Unloaded += OnUnloaded;

        // Улучшаем качество рендеринга для анимации
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);

        // The scaling mode is set again whenever the control gets a non-zero size.
        if (sizeInfo.NewSize.Width > 0 && sizeInfo.NewSize.Height > 0)
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
    }

    /// <summary>
    /// Генерирует уникальный ключ для кеша с учётом параметров кадров
    /// </summary>
    private string GenerateCacheKey()
    {
        // In single-frame mode the clamped index goes into the key, so SingleFrameIndex 15 with 10
        // frames shares an entry with index 9. Otherwise -1 marks the full sequence.
        var singleFrameIndex = DisplaySingleFrame ? GetEffectiveSingleFrameIndex(FramesCount) : -1;
        // Example key: "Items/Anim/X_10_False_-1". Controls with equal FolderPath, FramesCount and
        // mode share one cached list of frozen frames.
        return $"{FolderPath}_{FramesCount}_{DisplaySingleFrame}_{singleFrameIndex}";
    }

    private int GetEffectiveSingleFrameIndex(int framesCount)
    {
        if (framesCount <= 0)
        {
            return 0;
        }

        return Math.Clamp(SingleFrameIndex, 0, framesCount - 1);
    }

    private (int StartFrameIndex, int EndFrameIndexExclusive) GetFrameRange(int framesCount)
    {
        if (!DisplaySingleFrame)
        {
            return (0, framesCount);
        }

        var frameIndex = GetEffectiveSingleFrameIndex(framesCount);
        return (frameIndex, frameIndex + 1);
    }

    /// <summary>
    /// Статический метод для очистки кеша (полезен для освобождения памяти)
    /// </summary>
    public static async Task ClearCache()
    {
        await _cacheSemaphore.WaitAsync();
        try
        {
            _framesCache.Clear();
        }
        finally
        {
            _cacheSemaphore.Release();
        }
    }

    /// <summary>
    /// Очищает кеш для конкретного пути и количества кадров.
    /// Очищает все записи с совпадающим префиксом, независимо от параметров DisplaySingleFrame и SingleFrameIndex.
    /// </summary>
    public static async Task ClearCache(string folderPath, int framesCount)
    {
        // The trailing underscore keeps "path_1_" from matching entries for "path_10_...". Without
        // it, clearing 1 frame would also drop 10-frame entries.
        var cacheKeyPrefix = $"{folderPath}_{framesCount}_";
        // An entry stored as exactly "folder_count" does not start with the prefix, so it is
        // removed separately.
        var legacyCacheKey = $"{folderPath}_{framesCount}";

        await _cacheSemaphore.WaitAsync();
        try
        {
            // Удаляем все записи, которые начинаются с префикса
            var keysToRemove = new List<string>();
            foreach (var key in _framesCache.Keys)
            {
                if (key.StartsWith(cacheKeyPrefix, StringComparison.Ordinal))
                {
                    keysToRemove.Add(key);
                }
            }
            foreach (var key in keysToRemove)
            {
                _framesCache.Remove(key);
            }
            // Также очищаем старый формат кеша для обратной совместимости
            _framesCache.Remove(legacyCacheKey);
        }
        finally
        {
            _cacheSemaphore.Release();
        }
    }

    /// <summary>
    /// Асинхронно инициализирует и загружает необходимые ресурсы для работы компонента.
    /// </summary>
    /// <remarks>Этот метод следует вызывать перед использованием функциональности,
    /// кадры которой зависят от ресурсов, чтобы убедиться, что они загружены корректно.
    /// Метод можно безопасно вызывать несколько раз, однако повторные вызовы могут не оказывать эффекта после первого
    /// успешного выполнения.</remarks>
    /// <returns>Задача, представляющая асинхронную операцию инициализации. Задача завершится после загрузки всех необходимых
    /// ресурсов.</returns>
    public async Task Initialize()
    {
        await LoadFramesAsync();
    }
    /// <summary>
    /// Выполняет асинхронную загрузку PNG-изображений из указанной папки с одновременной сборкой и заморозкой
    /// WPF объектов типа <see cref="BitmapImage"/> на потоке пользовательского интерфейса, <br/>
    /// затем с замороженных экземпляров этого типа создаёт экземпляры типа <see cref="WriteableBitmap"/>, <br/>
    /// которые <b>тоже</b> замораживает и добавляет в коллекцию <see cref="_framesBitmaps"/>
    /// </summary>
    /// <remarks>
    ///  Загрузка выполняется с токеном
    ///  «<see cref="_loadCancellationTokenSource"/>.<see cref="CancellationTokenSource.Token"/>», <br/>
    ///  чтобы метод <see cref="OnUnloaded(object, RoutedEventArgs)"/> мог <br/>
    ///  отменить фоновую работу, если элемент управления выгружается. <br/>
    /// </remarks>
    /// <returns>Задача представляет собой асинхронную операцию.</returns>
    private async Task LoadFramesAsync()
    {
        // Nothing is loaded when FramesCount is 0 or negative or FolderPath is empty. The control
        // then stays without frames and Play never starts the timer.
        if (_isLoaded || FramesCount <= 0 || string.IsNullOrEmpty(FolderPath))
            return;

        // Используем семафор для блокировки параллельной загрузки
        await _loadingSemaphore.WaitAsync();
        try
        {
            // Двойная проверка после получения семафора
            if (_isLoaded)
                return;

            _isLoading = true;

            // Any earlier load still running is cancelled before a new token replaces it, so it
            // cannot later add its frames to this list.
            _loadCancellationTokenSource?.Cancel();
            _loadCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _loadCancellationTokenSource.Token;

            // Генерируем ключ кеша
            _cacheKey = GenerateCacheKey();

            // Проверяем кеш (кешированные данные уже были созданы в UI потоке)
            await _cacheSemaphore.WaitAsync(cancellationToken);
            try
            {
                if (_framesCache.TryGetValue(_cacheKey, out var cachedFrames))
                {
                    // Загружаем из кеша (уже в UI потоке)
                    _framesBitmaps.Clear();
                    _framesBitmaps.AddRange(cachedFrames);

                    if (_framesBitmaps.Count > 0)
                    {
                        var firstFrame = _framesBitmaps[0];
                        _frameWidth = firstFrame.PixelWidth;
                        _frameHeight = firstFrame.PixelHeight;
                        _currentBitmap = firstFrame;
                        if (IsVisible)
                            // Устанавливаем кадр на потоке пользовательского интерфейса, потому что этот вызов находится <br/>
                            // в этом потоке
                            Source = _currentBitmap;
                        else
                            // Устанавливаем кадр на потоке пользовательского интерфейса, потому что этот вызов <b>не</b> находится <br/>
                            // в этом потоке
                            ProviderLocator.SynchronizationContextProvider.Run(() =>
                            {
                                // Устанавливаем кадр на потоке пользовательского интерфейса
                                Source = _currentBitmap;
                            }, cancellationToken);
                    }

                    // A cache hit counts as fully loaded. Playback can start at once without
                    // touching resources.
                    _isLoaded = true;
                    _isLoading = false;
                    return;
                }
            }
            finally
            {
                _cacheSemaphore.Release();
            }

            // Загрузка с диска (на UI потоке для WPF объектов)
            _framesBitmaps.Clear();
            _currentFrame = 0;
            _frameWidth = _frameHeight = 0;
            _isLoaded = false;

            // This is the digit count of FramesCount, used as the zero-padded width of file names.
            // For 10 frames it is floor(log10 10)+1 = 2, giving "00.png".."09.png". For 120 frames
            // it is 3, giving "000.png".."119.png". FramesCount is above 0 here because of the
            // early return.
            var framesCountLength = (int)Math.Floor(Math.Log10(Math.Abs(FramesCount))) + 1;

            // Копируем значения для проверок в фоновом потоке
            var framesCount = FramesCount;
            var currentFolderPath = FolderPath;
            var frameRange = GetFrameRange(framesCount);

            // A hidden control loads on a pool thread. Each bitmap is still built through the
            // synchronization-context provider, because WPF objects are created there.
            if (!IsVisible)
            {
                await Task.Run(async () => await LoadFramesInBackground(framesCountLength, 
                    frameRange.StartFrameIndex, frameRange.EndFrameIndexExclusive, currentFolderPath, cancellationToken), cancellationToken);
            }
            else
            {
                await LoadFramesOnUIThread(framesCountLength, frameRange.StartFrameIndex, 
                    frameRange.EndFrameIndexExclusive, currentFolderPath, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Отменено, игнорируем
        }
        catch (Exception)
        {
        }
        finally
        {
            _isLoading = false;
            _loadingSemaphore.Release();
        }
    }

    /// <summary>
    /// Загружает кадры на UI потоке (синхронно, но без блокировки)
    /// </summary>
    private async Task LoadFramesOnUIThread(int framesCountLength, int startFrameIndex, int endFrameIndexExclusive, string folderPath, CancellationToken cancellationToken)
    {
        var tempFrames = new List<WriteableBitmap>();

        for (var i = startFrameIndex; i < endFrameIndexExclusive; i++)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            var s = i.ToString($"D{framesCountLength}");

            if (Uri.TryCreate($"pack://application:,,,/{folderPath}/{s}.png",
                    UriKind.RelativeOrAbsolute, out var uri))
            {
                try
                {
                    
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so nothing stays open after
                    // it.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = uri;
                    bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    bitmap.EndInit();
                    // Freezing makes the bitmap immutable and usable from any thread. The frames
                    // are shared across controls through the static cache, so this is needed.
                    bitmap.Freeze();

                    // Frame size is taken from the first frame that loads successfully. Later
                    // frames are not checked against it.
                    if (_frameWidth == 0)
                    {
                        _frameWidth = bitmap.PixelWidth;
                        _frameHeight = bitmap.PixelHeight;
                    }

                    var writeableBitmap = new WriteableBitmap(bitmap);
                    // The WriteableBitmap is frozen too, so one instance can be the Source of
                    // several controls at once.
                    writeableBitmap.Freeze();

                    tempFrames.Add(writeableBitmap);
                }
                catch (Exception)
                {
                    // Кадр, который не удалось загрузить, пропускается
                }
            }
        }

        _framesBitmaps.AddRange(tempFrames);

        if (_framesBitmaps.Count > 0)
        {
            _currentBitmap = _framesBitmaps[0];
            Source = _currentBitmap;
        }

        // Сохраняем в кеш
        await _cacheSemaphore.WaitAsync(cancellationToken);
        try
        {
            // The cache gets its own copy of the list. ReleaseFramesAsync clears _framesBitmaps,
            // and without the copy that would empty the shared entry for every other control.
            _framesCache[_cacheKey] = new List<WriteableBitmap>(_framesBitmaps);
        }
        finally
        {
            _cacheSemaphore.Release();
        }

        _isLoaded = true;
    }

    /// <summary>
    /// Загружает кадры в фоновом потоке через UI Invoke (так как WPF объекты нужно создавать в UI потоке)
    /// </summary>
    private async Task LoadFramesInBackground(int framesCountLength, int startFrameIndex, int endFrameIndexExclusive, string folderPath, CancellationToken cancellationToken)
    {
        // Собираем кадры для последующего использования в UI потоке
        var tempFrames = new List<WriteableBitmap>();

        for (var i = startFrameIndex; i < endFrameIndexExclusive; i++)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            var s = i.ToString($"D{framesCountLength}");

            if (Uri.TryCreate($"pack://application:,,,/{folderPath}/{s}.png",
                    UriKind.RelativeOrAbsolute, out var uri))
            {
                try
                {
                    // Создаём WPF объекты через Dispatcher, так как они связаны с UI потоком
                    var writeableBitmap = ProviderLocator.SynchronizationContextProvider.Run<WriteableBitmap>(() =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return null;

                        try
                        {
                            
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.UriSource = uri;
                            bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            bitmap.EndInit();
                            bitmap.Freeze();

                            if (_frameWidth == 0)
                            {
                                _frameWidth = bitmap.PixelWidth;
                                _frameHeight = bitmap.PixelHeight;
                            }

                            var frame = new WriteableBitmap(bitmap);
                            frame.Freeze();
                            return frame;
                        }
                        catch (Exception)
                        {
                            return null;
                        }
                    }, cancellationToken);

                    if (writeableBitmap is not null)
                        tempFrames.Add(writeableBitmap);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception)
                {
                    // Пропускаем при ошибке
                    continue;
                }

                // Небольшая пауза, чтобы не загружать UI поток слишком сильно
                if (i % 10 == 0) await Task.Yield();
            }
        }

        // Добавляем кадры в основной список и кешируем в UI потоке
        ProviderLocator.SynchronizationContextProvider.Run<Task>(async () =>
        {
            // A release or new load that happened while frames were being gathered cancels this
            // token. In that case the stale frames are neither published nor cached.
            if (!cancellationToken.IsCancellationRequested)
            {
                _framesBitmaps.AddRange(tempFrames);

                if (_framesBitmaps.Count > 0)
                {
                    _currentBitmap = _framesBitmaps[0];
                    Source = _currentBitmap;
                }

                // Сохраняем в кеш
                await _cacheSemaphore.WaitAsync(cancellationToken);
                try
                {
                    // This is a copy for the same reason as the UI-thread path: clearing this
                    // control's list must not empty the shared entry.
                    _framesCache[_cacheKey] = new List<WriteableBitmap>(_framesBitmaps);
                }
                finally
                {
                    _cacheSemaphore.Release();
                }

                _isLoaded = true;
            }
        }, cancellationToken);
    }


    private void Play()
    {
        // Single-frame mode never animates, even with IsPlaying set.
        if (DisplaySingleFrame)
        {
            _timer?.Stop();
            return;
        }

        // One timer is created per control and reused. Fps 60 gives an interval of 1000/60 ≈ 16.7
        // ms. Very high Fps is floored at 1 ms.
        _timer ??= new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(Math.Max(1000.0 / Fps, 1))
        };

        // The handler is removed before it is added, so repeated Play calls leave exactly one
        // subscription instead of advancing several frames per tick.
        _timer.Tick -= OnTimerTick;
        _timer.Tick += OnTimerTick;

        // Анимация запускается только если кадры загружены и элемент управления отображается
        if (_isLoaded && _framesBitmaps.Count > 0 && !_timer.IsEnabled)
        {
            _timer.Start();
        }
    }

    /// <summary>
    /// Stop rewinds to the first frame. Hiding only pauses the timer, so the position is kept.
    /// </summary>
    private void Stop()
    {
        _timer?.Stop();
        _currentFrame = 0;
        if (_framesBitmaps.Count > 0)
        {
            _currentBitmap = _framesBitmaps[0];
            Source = _currentBitmap;
        }
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        if (DisplaySingleFrame)
        {
            _timer?.Stop();
            return;
        }

        if (_framesBitmaps.Count == 0) return;

        // The current index is shown first and then advanced. With 3 frames, ticks show 0, 1, 2,
        // then wrap to 0.
        _currentBitmap = _framesBitmaps[_currentFrame];
        Source = _currentBitmap;

        _currentFrame++;

        // When RepeatForever is false, the timer stops right after the last frame is shown. The
        // index is already back at 0 for the next Play.
        if (_currentFrame >= _framesBitmaps.Count)
        {
            _currentFrame = 0;

            // Если не нужно повторять - останавливаем
            if (!RepeatForever)
            {
                _timer?.Stop();
            }
        }
    }

    /// <summary>
    /// clearSharedCache also removes this control's key from the static cache. Other controls that
    /// still reference those frames keep their own lists.
    /// </summary>
    private async Task ReleaseFramesAsync(bool clearSharedCache)
    {
        _loadCancellationTokenSource?.Cancel();
        _timer?.Stop();
        _currentFrame = 0;

        if (clearSharedCache && !string.IsNullOrEmpty(_cacheKey))
        {
            await _cacheSemaphore.WaitAsync();
            try
            {
                _framesCache.Remove(_cacheKey);
            }
            finally
            {
                _cacheSemaphore.Release();
            }
        }

        // The flags are reset so the next LoadFramesAsync starts from scratch instead of returning
        // early.
        _framesBitmaps.Clear();
        _isLoaded = false;
        _isLoading = false;
        _frameWidth = 0;
        _frameHeight = 0;
        _currentBitmap = null;
        Source = null;
    }

    #region Property Changed Handlers

    private static void OnIsPlayingPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnimatedPngSequenceControl control)
        {
            if (e.NewValue is bool isPlaying)
            {
                if (isPlaying)
                    // Начинаем воспроизведение
                    control.Play();
                else
                    // Останавливаем воспроизведение
                    control.Stop();
            }
        }
    }

    private static void OnFpsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnimatedPngSequenceControl control && control._timer != null)
        {
            // Пересчитываем интервал таймера при изменении FPS
            var interval = Math.Max(1000.0 / control.Fps, 1);
            control._timer.Interval = TimeSpan.FromMilliseconds(interval);
        }
    }

    private static async void OnFolderPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnimatedPngSequenceControl control)
        {
            // FolderPath changes the cache key. The old shared entry is dropped only when memory
            // saving is on or the control is in single-frame mode.
            await control.ReleaseFramesAsync(control.ReleaseFramesWhenHidden || control.DisplaySingleFrame);

            // A control that is not loaded or not visible reloads later, from OnLoaded or
            // OnIsVisibleChanged.
            if (control.IsLoaded && control.IsVisible)
            {
                await control.LoadFramesAsync();
                if (control.IsPlaying)
                    control.Play();
            }
        }
    }

    private static async void OnFramesCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnimatedPngSequenceControl control)
        {
            // FramesCount is part of the key and of the file-name width, so frames are released
            // and reloaded here as well.
            await control.ReleaseFramesAsync(control.ReleaseFramesWhenHidden || control.DisplaySingleFrame);

            if (control.IsLoaded && control.IsVisible)
            {
                await control.LoadFramesAsync();
                if (control.IsPlaying)
                    control.Play();
            }
        }
    }

    private static async void OnDisplaySingleFrameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnimatedPngSequenceControl control)
        {
            control._timer?.Stop();

            // A mode switch always changes the key, between -1 and a frame index. The old entry is
            // always removed.
            await control.ReleaseFramesAsync(clearSharedCache: true);

            if (control.IsLoaded && control.IsVisible)
            {
                await control.LoadFramesAsync();
                if (control.IsPlaying)
                    control.Play();
            }
        }
    }

    private static async void OnSingleFrameIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The index only affects what is shown in single-frame mode. In sequence mode a change
        // needs no reload.
        if (d is not AnimatedPngSequenceControl control || !control.DisplaySingleFrame)
        {
            return;
        }

        await control.ReleaseFramesAsync(clearSharedCache: true);

        if (control.IsLoaded && control.IsVisible)
        {
            await control.LoadFramesAsync();
        }
    }

    #endregion

    #region Event Handlers

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Загружаем кадры только если элемент управления отображается
        // В противном случае загрузка произойдет в OnIsVisibleChanged
        if (IsVisible)
        {
            await LoadFramesAsync();
        }
    }

    private async void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            // При первом отображении загружаем кадры
            if (!_isLoaded && !_isLoading)
            {
                await LoadFramesAsync();
            }

            // Если IsPlaying установлен - запускаем воспроизведение
            if (IsPlaying && _isLoaded)
            {
                Play();
            }
        }
        else
        {
            // Останавливаем анимацию когда элемент не отображается
            // Но НЕ вызываем Stop() чтобы не сбросить состояние
            if (_timer?.IsEnabled == true)
            {
                _timer?.Stop();
            }

            // При сворачивании освобождаем кадры ТОЛЬКО если включена оптимизация памяти
            if (ReleaseFramesWhenHidden)
            {
                await ReleaseFramesAsync(clearSharedCache: true);
            }
        }
    }

    private async void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unloading always releases this control's frames. The shared cache entry is removed only
        // when ReleaseFramesWhenHidden is set.
        await ReleaseFramesAsync(ReleaseFramesWhenHidden);
    }
    #endregion
}
