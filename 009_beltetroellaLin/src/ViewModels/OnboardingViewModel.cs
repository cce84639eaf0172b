/*
 * Drives an onboarding carousel. For the chosen scenario it copies that scenario's images and
 * texts from a Constants instance into observable collections and adds one progress step per
 * image. CurrentIndex selects the shown image and text, and each change recolors the steps so that
 * only the current one is highlighted. A Random scenario is resolved to a concrete one at load
 * time. ProgressStep is the bindable color item behind each step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Models.Enums;
using beltetro.ellaLin.Infrastructure.Utils;

namespace beltetro.ellaLin.ViewModels;

public class OnboardingViewModel : INotifyPropertyChanged
{
    public Constants _constants { get; }
    
    public Scenarios _scenario { get; }
    
    
    private int _currentIndex;
    public ObservableCollection<ProgressStep> ProgressSteps { get; set; }
    public ObservableCollection<DrawingImage> Images { get; set; }
    public ObservableCollection<string> Texts { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    public Scenarios SelectedScenario { get; set; }
    public int CurrentIndex
    {
        get => _currentIndex;
        set
        {
            if (_currentIndex != value)
            {
                _currentIndex = value;
                UpdateProgress();
                OnPropertyChanged(nameof(CurrentText));
                OnPropertyChanged(nameof(CurrentImage));
            }
        }
    }
    /// <summary>
    /// Images and Texts are read with the same CurrentIndex, so each index reached needs an entry
    /// in both. An empty collection yields null instead of throwing.
    /// </summary>
    public DrawingImage CurrentImage => Images.Count > 0 ? Images[CurrentIndex] : null;
    public string CurrentText => Texts.Count > 0 ? Texts[CurrentIndex] : null;
    
    public OnboardingViewModel(Scenarios scenario)
    {
        _constants = new Constants();
        
        ProgressSteps = new ObservableCollection<ProgressStep>();
        Images = new ObservableCollection<DrawingImage>();
        Texts = new ObservableCollection<string>();
        
        SelectedScenario = scenario;
        
        LoadImages();
    }

    public void LoadImages()
    {
        // Texts, images and steps are all cleared, so calling LoadImages again keeps the texts
        // aligned with the images.
        Images.Clear();
        Texts.Clear();
        ProgressSteps.Clear();
        
        _constants.LoadDrawingImages();
        
        var scenarioImages = new List<DrawingImage>();
        var scenarioTexts = new List<string>();

        if (SelectedScenario != Scenarios.Random)
        {
            scenarioImages = _constants._categoriesImages[SelectedScenario].ToList();
            scenarioTexts = _constants._categoriesTexts[SelectedScenario].ToList();
        }
        else
        {
            // GetRandomScenario overwrites SelectedScenario with the concrete pick, so a later
            // LoadImages call reuses that scenario instead of drawing again.
            GetRandomScenario();
            scenarioImages = _constants._categoriesImages[SelectedScenario].ToList();
            scenarioTexts = _constants._categoriesTexts[SelectedScenario].ToList();
        }

        foreach (var image in scenarioImages)
        {
            Images.Add(image);
            // Steps start gray and are recolored at the end of this method.
            ProgressSteps.Add(new ProgressStep { Color = Brushes.Gray });
        }
        
        foreach (var text in scenarioTexts)
        {
            Texts.Add(text);
        }
        
        CurrentIndex = 0;
        // If CurrentIndex was already 0, the assignment above changes nothing and skips the
        // setter's work. This explicit call is what colors the newly added steps.
        UpdateProgress();
    }
    
    void GetRandomScenario()
    {
        var values = Enum.GetValues(typeof(Scenarios));
        var random = new Random();
        // random.Next(n) returns 0 to n-1, so with n = Length - 1 the last declared value is never
        // picked. For example, with four values the index is 0, 1 or 2.
        SelectedScenario = (Scenarios)values.GetValue(random.Next(values.Length - 1)); // skip Random
    }

    private void UpdateProgress()
    {
        for (int i = 0; i < ProgressSteps.Count; i++)
        {
            ProgressSteps[i].Color = (i == CurrentIndex)
                ? Brushes.DodgerBlue
                : Brushes.LightGray;
        }
    }
    
    /// <summary>
    /// Next does no range check, and the current image and text are read by direct index, so
    /// callers stop calling it at the last index.
    /// </summary>
    public void Next() => CurrentIndex++;
}

public class ProgressStep : PropertyChangedBase
{
    private Brush _color;

    public Brush Color
    {
        get => _color;
        set
        {
            _color = value;
            OnPropertyChanged(nameof(Color));
        }
    }
}
