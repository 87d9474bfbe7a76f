using BriroNor.Core.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BriroNor.UI.ViewModels;

/// <summary>What every tool's window has: the brand, the demo licensing and the steps in the header.</summary>
public abstract class ToolShellViewModel : ObservableObject
{
    protected ToolShellViewModel(Branding brand, IReadOnlyList<string> steps, TrialCounter? trial)
    {
        Brand = brand;
        Licensing = new LicensingViewModel(brand, trial ?? TrialCounter.ForTool(brand.Tool.Id));
        Steps = steps.Select(title => new StepItem(title)).ToList();
        HighlightStep(0);
    }

    public Branding Brand { get; }
    public LicensingViewModel Licensing { get; }
    public IReadOnlyList<StepItem> Steps { get; }

    protected void HighlightStep(int index)
    {
        for (int i = 0; i < Steps.Count; i++) Steps[i].IsCurrent = i == index;
    }
}

/// <summary>One step title in the header; the current one is highlighted.</summary>
public sealed partial class StepItem(string title) : ObservableObject
{
    public string Title { get; } = title;

    [ObservableProperty] public partial bool IsCurrent { get; set; }
}
