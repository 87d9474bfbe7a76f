using BriroNor.Core.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BriroNor.UI.ViewModels;

/// <summary>The free demo: a few saves, each of a limited number of items.</summary>
public sealed partial class LicensingViewModel(Branding brand, TrialCounter trial) : ObservableObject
{
    public Branding Brand { get; } = brand;

    /// <summary>There is no licence activation: every run is the free demo.</summary>
    public bool IsDemo => true;

    /// <summary>The items one demo save writes, the figure of the tool's demo texts.</summary>
    public int ItemLimit => 25;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DemoUsedUp), nameof(FreeSavesText))]
    public partial int FreeSavesLeft { get; private set; } = trial.Left;

    public bool DemoUsedUp => FreeSavesLeft == 0;

    public string FreeSavesText => $"{FreeSavesLeft} of {TrialCounter.FreeSaves} free saves left. {Brand.Tool.DemoShort}";

    public void RefreshDemo() => FreeSavesLeft = trial.Left;

    public void RecordDemoSave()
    {
        trial.Record();
        RefreshDemo();
    }
}
